using System;
using System.ServiceProcess;


using Belvofen.Nornerex.LicenseXMLHelper;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Belvofen.Nornerex.FenriZo.WCF_WDog
{
    using System.Diagnostics;
    using System.Xml.Serialization;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LicenceApp", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LicenceAppRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public string appType;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string appId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string clientName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 3)]
        public string UID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 4)]
        public bool upgrade;

        public LicenceAppRequest()
        {
        }

        public LicenceAppRequest(string appType, string appId, string clientName, string UID, bool upgrade)
        {
            this.appType = appType;
            this.appId = appId;
            this.clientName = clientName;
            this.UID = UID;
            this.upgrade = upgrade;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LicenceAppResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LicenceAppResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult LicenceAppResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public Belvofen.Nornerex.LicenseXMLHelper.ResponseLicenseRequest lic;

        public LicenceAppResponse()
        {
        }

        public LicenceAppResponse(Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult LicenceAppResult, Belvofen.Nornerex.LicenseXMLHelper.ResponseLicenseRequest lic)
        {
            this.LicenceAppResult = LicenceAppResult;
            this.lic = lic;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PoolRequest", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class PoolRequestRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public string appType;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string appId;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string clientName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 3)]
        public string LicenseKey;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 4)]
        public string UID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 5)]
        public string Limits;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 6)]
        public System.DateTime Deadline;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 7)]
        public int PoolTime;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 8)]
        public int LicType;

        public PoolRequestRequest()
        {
        }

        public PoolRequestRequest(string appType, string appId, string clientName, string LicenseKey, string UID, string Limits, System.DateTime Deadline, int PoolTime, int LicType)
        {
            this.appType = appType;
            this.appId = appId;
            this.clientName = clientName;
            this.LicenseKey = LicenseKey;
            this.UID = UID;
            this.Limits = Limits;
            this.Deadline = Deadline;
            this.PoolTime = PoolTime;
            this.LicType = LicType;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "PoolRequestResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class PoolRequestResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult PoolRequestResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public int LicenseStatus;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public bool CRCVal;

        public PoolRequestResponse()
        {
        }

        public PoolRequestResponse(Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult PoolRequestResult, int LicenseStatus, bool CRCVal)
        {
            this.PoolRequestResult = PoolRequestResult;
            this.LicenseStatus = LicenseStatus;
            this.CRCVal = CRCVal;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ActivateLicFromFile", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ActivateLicFromFileRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public string fileName;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string UID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string appType;

        public ActivateLicFromFileRequest()
        {
        }

        public ActivateLicFromFileRequest(string fileName, string UID, string appType)
        {
            this.fileName = fileName;
            this.UID = UID;
            this.appType = appType;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "ActivateLicFromFileResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class ActivateLicFromFileResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult ActivateLicFromFileResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public Belvofen.Nornerex.LicenseXMLHelper.ResponseLicenseRequest lic;

        public ActivateLicFromFileResponse()
        {
        }

        public ActivateLicFromFileResponse(Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult ActivateLicFromFileResult, Belvofen.Nornerex.LicenseXMLHelper.ResponseLicenseRequest lic)
        {
            this.ActivateLicFromFileResult = ActivateLicFromFileResult;
            this.lic = lic;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetHostUID", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class GetHostUIDRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public string appType;

        public GetHostUIDRequest()
        {
        }

        public GetHostUIDRequest(string appType)
        {
            this.appType = appType;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetHostUIDResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class GetHostUIDResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult GetHostUIDResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string hostUID;

        public GetHostUIDResponse()
        {
        }

        public GetHostUIDResponse(Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult GetHostUIDResult, string hostUID)
        {
            this.GetHostUIDResult = GetHostUIDResult;
            this.hostUID = hostUID;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LicValuesVerification", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LicValuesVerificationRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public string AppType;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public string AppID;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 2)]
        public string AppVersion;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 3)]
        public string Limits;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 4)]
        public System.DateTime Deadline;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 5)]
        public string LicenseKey;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 6)]
        public string PoolTime;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 7)]
        public int LicType;

        public LicValuesVerificationRequest()
        {
        }

        public LicValuesVerificationRequest(string AppType, string AppID, string AppVersion, string Limits, System.DateTime Deadline, string LicenseKey, string PoolTime, int LicType)
        {
            this.AppType = AppType;
            this.AppID = AppID;
            this.AppVersion = AppVersion;
            this.Limits = Limits;
            this.Deadline = Deadline;
            this.LicenseKey = LicenseKey;
            this.PoolTime = PoolTime;
            this.LicType = LicType;
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName = "LicValuesVerificationResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class LicValuesVerificationResponse
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 0)]
        public Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult LicValuesVerificationResult;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://tempuri.org/", Order = 1)]
        public int licStatus;

        public LicValuesVerificationResponse()
        {
        }

        public LicValuesVerificationResponse(Belvofen.Nornerex.LicenseXMLHelper.CommunicationResult LicValuesVerificationResult, int licStatus)
        {
            this.LicValuesVerificationResult = LicValuesVerificationResult;
            this.licStatus = licStatus;
        }
    }
}
