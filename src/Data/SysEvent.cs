/*
 * Holds one recorded event as a serializable value struct. It stores the event kind, two
 * timestamps and descriptive text. For each level of the hierarchy it pairs a numeric reference
 * with a display name, and it also holds acknowledgement data.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SysEventType))]
	public struct SysEvent {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public SysEventType EventType;
		[DataMember]
		public DateTime DateTime;
		[DataMember]
		public DateTime DateTimeCentral;
		[DataMember]
		public string Description;
		[DataMember]
		public string Details;
		/// <summary>
		/// Each Ref field pairs with the string field after it. In a default struct the reference
		/// is 0 and the name is null.
		/// </summary>
		[DataMember]
		public Int64 RefSystemCentral;
		[DataMember]
		public string SystemCentral;
		[DataMember]
		public Int64 RefSysArea;
		[DataMember]
		public string SysArea;
		[DataMember]
		public Int64 RefSysDevGroup;
		[DataMember]
		public string SysDevGroup;
		[DataMember]
		public Int64 RefSysDevice;
		[DataMember]
		public string SysDevice;
		[DataMember]
		public string Location;
        [DataMember]
        public string AckBy;
        /// <summary>
        /// AckAt is a non-nullable DateTime, so it holds default(DateTime) unless it is set.
        /// </summary>
        [DataMember]
        public DateTime AckAt;
        [DataMember]
        public string AuxConfig;
	};
}
