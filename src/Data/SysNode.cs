/*
 * Pairs a numeric identifier with a description as a serializable value struct.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public struct SysNode {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public string Description;
	};
}
