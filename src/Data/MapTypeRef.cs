/*
 * Kinds a MapTypeRef can name, with explicit numbers so reordering members leaves serialized
 * values unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public enum MapTypeRef {
		[EnumMember]
		Map = 0,
		[EnumMember]
		SystemCentral = 1,
		[EnumMember]
		SysDevGroup = 2,
		[EnumMember]
		SysDevice = 3,
		[EnumMember]
		SysArea = 4
	};
}
