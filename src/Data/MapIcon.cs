/*
 * Data contract record placing an icon on a map, with a map id, a target id and its MapTypeRef, X
 * and Y, scale and label options.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(MapTypeRef))]
	public struct MapIcon {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public string MapIconName;
		[DataMember]
		public Int64 RefMap;
		[DataMember]
		public Int64 RefTo;
		/// <summary>
		/// An unset field reads as Map, the enum's 0 member.
		/// </summary>
		[DataMember]
		public MapTypeRef TypeRef;
		[DataMember]
		public int X;
		[DataMember]
		public int Y;
		[DataMember]
		public int Scale;
		[DataMember]
		public int LabelOptions;
	};
}
