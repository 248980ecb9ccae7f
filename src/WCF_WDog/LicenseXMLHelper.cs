using System.Runtime.Serialization;

// Types of the WDog client contract (another program's service); nothing here calls it.
namespace Belvofen.Nornerex.LicenseXMLHelper
{
    /// <summary>
    /// Data contract enums travel by member name, so renaming a member breaks the contract with the
    /// other program.
    /// </summary>
    [DataContract]
    public enum CommunicationResult
    {
        [EnumMember]
        Ok,
        [EnumMember]
        Error,
        [EnumMember]
        ConectionError,
        [EnumMember]
        ClientRejected
    }

    [DataContract]
    public class ResponseLicenseRequest
    {
    }
}

namespace Belvofen.Nornerex.FenriZo.WCF_WDog
{
    [DataContract]
    public class Cmd
    {
    }
}
