/*
 * Describes one panel as a serializable struct. It holds a node reference, panel type, status,
 * location and addresses. It carries both a TCP and a serial parameter string next to CommType,
 * plus timeout, retry and loop counts.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	[KnownType(typeof(SystemCentralStatus))]
	public struct SystemCentral {
		[DataMember]
		public Int64 Id;
		[DataMember]
		public Int64 RefSysNode;
		[DataMember]
		public int PanelType;
		[DataMember]
		public string Description;
		[DataMember]
		public SystemCentralStatus Status;
		[DataMember]
		public string Location;
		[DataMember]
		public string Address;
        [DataMember]
        public string ModbusAddress;
        [DataMember]
        public SystemCentralCommType CommType;
        [DataMember]
        public string TCPCommsParam;
		[DataMember]
        public string SerialCommsParam;
        [DataMember]
        public int CommTimeOut;
        [DataMember]
        public int CommRetries;
        [DataMember]
        public DateTime LastUpdate;
        [DataMember]
        public int Loops;
        /// <summary>
        /// This flag is separate from the SoftDisabled value of SystemCentralStatus, and nothing
        /// here keeps the two in step.
        /// </summary>
        [DataMember]
        public bool SoftDisabled;
    };
}
