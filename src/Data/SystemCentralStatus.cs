/*
 * Lists panel states as a serializable enum, with Ok as the zero default.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public enum SystemCentralStatus {
		[EnumMember]
		Ok = 0,
		[EnumMember]
		FullArmed = 1,
		[EnumMember]
		PartialArmed = 2,
		[EnumMember]
		OpenDisarmed = 3,
		[EnumMember]
		FireBypass = 4,
		[EnumMember]
		Warning = 5,
		[EnumMember]
		Alarm = 6,
        [EnumMember]
		TechnicalEvent = 7,
		/// <summary>
		/// NoConnection and SoftDisabled sit apart at 50 and 100, outside the 0 to 7 run of the
		/// other states.
		/// </summary>
		[EnumMember]
		NoConnection = 50,
		[EnumMember]
		SoftDisabled = 100
	};
}
