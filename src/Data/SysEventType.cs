/*
 * Classifies events by kind. Unknown is zero, so a default SysEvent has EventType Unknown.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public enum SysEventType {
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Alarm = 1,
		[EnumMember]
		Warning = 2,
		[EnumMember]
		Event = 3,
		[EnumMember]
		TechnicalEvent = 4,
		[EnumMember]
		Test = 5
	}
}
