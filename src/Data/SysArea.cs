/*
 * Data contract record for an area: its id, a node reference, a number, a description and a
 * status. KnownType registers SysDeviceStatus with the serializer.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SysDeviceStatus))]
	public struct SysArea {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public Int64 RefSysNode;
		[DataMember]
		public int Number;
		[DataMember]
		public string Description;
		[DataMember]
		public SysDeviceStatus Status;
	};
}
