/*
 * Call status returned by service operations; members take implicit values, Ok 0 through
 * ClientRejected 3.
 */
using System.Runtime.Serialization;

namespace Belvofen.Nornerex.FenriZo.WCF
    {
    [DataContractAttribute()]
    public enum CommunicationResult
        {
        [EnumMember()]
        Ok,
        [EnumMember]
        Error,
        [EnumMember]
        ConectionError,
        [EnumMember]
        ClientRejected
        }
    }
