/*
 * Data contract record carrying only a client's UUID string.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public struct RemoteClientInfo {
		[DataMember]
		public string UUID;
	};
}
