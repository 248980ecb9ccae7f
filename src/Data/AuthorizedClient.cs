/*
 * Data contract record holding a client's numeric id, UUID string and time of last access.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public struct AuthorizedClient {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public string UUID;
		[DataMember]
		public DateTime LastAccess;
	};
}
