/*
 * Device states with explicit numbers, so stored values do not shift if members move. No member
 * has 4, and SoftDisabled stands apart at 100.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public enum SysDeviceStatus {
		[EnumMember]
		Ok = 0,
		[EnumMember]
		Disabled = 1,
		[EnumMember]
		Test = 2,
		[EnumMember]
		Activated = 3,
		[EnumMember]
		Warning = 5,
		[EnumMember]
		Alarm = 6,
		[EnumMember]
		TechnicalEvent = 7,
		[EnumMember]
		AlarmMCP = 8,
		[EnumMember]
		AlarmDetetor = 9,
		[EnumMember]
		SoftDisabled = 100
	};
}
