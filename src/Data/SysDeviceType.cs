/*
 * Lists the device kinds as a serializable enum for data contracts and binary serialization, with
 * Unknown as the zero default.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
    [DataContract]
    [Serializable]
    public enum SysDeviceType {
        [EnumMember]
        Unknown = 0,
        /// <summary>
        /// Device kinds carry explicit codes 301 to 312, so the number each member casts to stays
        /// fixed if members are reordered.
        /// </summary>
        [EnumMember]
        FireSensor = 301,
        [EnumMember]
        ManualCallPoint = 302,
        [EnumMember]
        FireEscape = 303,
        [EnumMember]
        Sounder = 304,
        [EnumMember]
        ThermalDetector = 305,
        [EnumMember]
        GasDetector = 306,
        [EnumMember]
        OpticalDetector = 307,
        [EnumMember]
        ThermalOpticalDetector = 308,
        [EnumMember]
        InputModule = 309,
        [EnumMember]
        OutputModule = 310,
        [EnumMember]
        Zone = 311,
        [EnumMember]
        Panel = 312
    };
}
