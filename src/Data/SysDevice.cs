/*
 * Data contract record for one device: its id, references to a central, a group and a node, the
 * DeviceCentralChannel number, description, five configuration strings, status, device type,
 * location and a CCTV URL string. Both enum types are registered as known types.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SysDeviceStatus))]
	[KnownType(typeof(SysDeviceType))]
	public struct SysDevice {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public Int64 RefSystemCentral;
		[DataMember]
		public Int64 RefSysDevGroup;
		[DataMember]
		public Int64 RefSysNode;
		[DataMember]
		public int DeviceCentralChannel;
		[DataMember]
		public string Description;
		[DataMember]
		public string DeviceConfig1;
		[DataMember]
		public string DeviceConfig2;
		[DataMember]
		public string DeviceConfig3;
		[DataMember]
		public string DeviceConfig4;
		[DataMember]
		public string DeviceConfig5;
		[DataMember]
		public SysDeviceStatus Status;
		[DataMember]
		public SysDeviceType DevType;
		[DataMember]
		public string Location;
		[DataMember]
		public string UrlCCTVDevice;
	};
}
