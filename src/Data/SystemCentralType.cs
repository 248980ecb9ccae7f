/*
 * Kinds of central, numbered 0 to 2. An unset field reads as Addressable.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public enum SystemCentralType {
		[EnumMember]
		Addressable = 0,
		[EnumMember]
		Conventional = 1,
		[EnumMember]
		Vesta = 2
	};
}
