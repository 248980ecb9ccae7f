/*
 * Data contract record for a device group: central and area references, group number, description,
 * status, the Aux1 and Aux2 strings and location.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SysDeviceStatus))]
	public struct SysDevGroup {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public Int64 RefSystemCentral;
		[DataMember]
		public Int64 RefSysArea;
		[DataMember]
		public string Description;
		[DataMember]
		public int GroupNr;
		/// <summary>
		/// An unset field reads as Ok, the 0 member of SysDeviceStatus.
		/// </summary>
		[DataMember]
		public SysDeviceStatus Status;
		[DataMember]
		public string Aux1;
		[DataMember]
		public string Aux2;
		[DataMember]
		public string Location;
	};
}
