/*
 * Names panel commands as a serializable enum.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
    [DataContract]
    [Serializable]
    public enum SystemCentralCmd {
        /// <summary>
        /// Only None has an explicit value, and the others follow as 1 to 5. Inserting a member
        /// shifts the numbers of those after it.
        /// </summary>
        [EnumMember]
        None = 0,
        [EnumMember]
        Reset,
        [EnumMember]
        Silence,
        [EnumMember]
        SoundersOn,
        [EnumMember]
        SoundersOff,
        [EnumMember]
        PCMute
    }
}
