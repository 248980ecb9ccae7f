/*
 * Carries a panel type and independent boolean indicator flags as a serializable struct. Every
 * flag is false in a default-constructed value.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
	[DataContract]
	[Serializable]
	public struct SystemCentralLedStatus {
		[DataMember]
		public int PanelType;
		[DataMember]
		public bool PanelMuted;
		[DataMember]
		public bool SoundersOn;
		[DataMember]
		public bool SoundersDisabled;
		[DataMember]
		public bool OutputDisabled;
		[DataMember]
		public bool SoundersMuted;
		[DataMember]
		public bool SoundersDelayed;
		[DataMember]
		public bool GeneralFault;
		[DataMember]
		public bool PowerSupplyFault;
	};
}
