/*
 * Data contract wrapper pairing a SysDevice with one extra int field, AV.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SysDevice))]
	public struct SysDeviceExt {
		[DataMember]
		public SysDevice Device;
		[DataMember]
		public int AV;
	};
}
