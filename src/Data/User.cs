/*
 * Defines the serializable user record the service exchanges and its access levels, whose numeric
 * values rise with privilege.
 */
using System;
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo {
    /// <summary>
    /// Being a struct, each call receives its own copy; KnownType lets the data contract serializer
    /// resolve the enum field.
    /// </summary>
    [Serializable, DataContractAttribute, KnownType(typeof(UserAccessLevel))]
    public struct User {
        [DataMemberAttribute] public long Id;
        [DataMemberAttribute] public string Name;
        [DataMemberAttribute] public string Password;
        [DataMemberAttribute] public UserAccessLevel AccessLevel;
        [DataMemberAttribute] public string Observations;
        [DataMemberAttribute] public bool Active;
    }

    [Serializable, DataContract]
    public enum UserAccessLevel {
        [EnumMember]
        None = 0,
        [EnumMember]
        Operator = 10,
        [EnumMember]
        Engineer = 20,
        [EnumMember]
        Administrator = 100
    }
}
