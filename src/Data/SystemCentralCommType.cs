/*
 * Chooses between the serial and TCP link kinds, with Serial as the zero default.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
    [DataContract]
    [Serializable]
    public enum SystemCentralCommType {
        [EnumMember]
        Serial = 0,
        [EnumMember]
        TCP = 1,
    }
}
