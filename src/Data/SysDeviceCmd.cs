/*
 * Command values: None is 0 and the rest count on implicitly, from Enable 1 to Test 5, so
 * inserting a member renumbers every later one.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
    [DataContract]
    [Serializable]
    public enum SysDeviceCmd {
        [EnumMember]
        None = 0,
        [EnumMember]
        Enable,
        [EnumMember]
        Disable,
        [EnumMember]
        Activate,
        [EnumMember]
        Deactivate,
        [EnumMember]
        Test
    }
}
