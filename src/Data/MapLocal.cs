/*
 * Data contract record for a map: its name, image string, default flag, parent map id and scale.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public struct MapLocal {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public string MapName;
		[DataMember]
		public string MapImage;
		[DataMember]
		public bool IsDefault;
		[DataMember]
		public Int64 ParentMapId;
		[DataMember]
		public int Scale;
	};
}
