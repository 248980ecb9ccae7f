namespace Belvofen.Nornerex.FenriZo.WCF_WDog {
    using System.Runtime.Serialization;
    using System;
    using System.ServiceModel;
    using System.Threading.Tasks;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CommunicationResult", Namespace="http://schemas.datacontract.org/2004/07/WDog")]
    public enum CommunicationResult : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ok = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ConectionError = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ClientRejected = 3,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WCF_WDog.IsrvWDog", CallbackContract=typeof(IsrvWDogCallback))]
    public interface IsrvWDog {
        
        // CODEGEN: Generating message contract since the wrapper name (LicenceAppRequest) of message LicenceAppRequest does not match the default value (LicenceApp)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/LicenceApp", ReplyAction="http://tempuri.org/IsrvWDog/LicenceAppResponse")]
        LicenceAppResponse LicenceApp(LicenceAppRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/LicenceApp", ReplyAction="http://tempuri.org/IsrvWDog/LicenceAppResponse")]
        System.Threading.Tasks.Task<LicenceAppResponse> LicenceAppAsync(LicenceAppRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (PoolRequestRequest) of message PoolRequestRequest does not match the default value (PoolRequest)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/PoolRequest", ReplyAction="http://tempuri.org/IsrvWDog/PoolRequestResponse")]
        PoolRequestResponse PoolRequest(PoolRequestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/PoolRequest", ReplyAction="http://tempuri.org/IsrvWDog/PoolRequestResponse")]
        System.Threading.Tasks.Task<PoolRequestResponse> PoolRequestAsync(PoolRequestRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/CheckCommandExecution", ReplyAction="http://tempuri.org/IsrvWDog/CheckCommandExecutionResponse")]
        CommunicationResult CheckCommandExecution(int idCmd, System.DateTime executionDate, string data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/CheckCommandExecution", ReplyAction="http://tempuri.org/IsrvWDog/CheckCommandExecutionResponse")]
        System.Threading.Tasks.Task<CommunicationResult> CheckCommandExecutionAsync(int idCmd, System.DateTime executionDate, string data);
        
        // CODEGEN: Generating message contract since the wrapper name (ActivateLicFromFileRequest) of message ActivateLicFromFileRequest does not match the default value (ActivateLicFromFile)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/ActivateLicFromFile", ReplyAction="http://tempuri.org/IsrvWDog/ActivateLicFromFileResponse")]
        ActivateLicFromFileResponse ActivateLicFromFile(ActivateLicFromFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/ActivateLicFromFile", ReplyAction="http://tempuri.org/IsrvWDog/ActivateLicFromFileResponse")]
        System.Threading.Tasks.Task<ActivateLicFromFileResponse> ActivateLicFromFileAsync(ActivateLicFromFileRequest request);
        
        // CODEGEN: Generating message contract since the wrapper name (GetHostUIDRequest) of message GetHostUIDRequest does not match the default value (GetHostUID)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/GetHostUID", ReplyAction="http://tempuri.org/IsrvWDog/GetHostUIDResponse")]
        GetHostUIDResponse GetHostUID(GetHostUIDRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/GetHostUID", ReplyAction="http://tempuri.org/IsrvWDog/GetHostUIDResponse")]
        System.Threading.Tasks.Task<GetHostUIDResponse> GetHostUIDAsync(GetHostUIDRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WSubscribeCallBacks", ReplyAction="http://tempuri.org/IsrvWDog/WSubscribeCallBacksResponse")]
        CommunicationResult WSubscribeCallBacks(string guid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WSubscribeCallBacks", ReplyAction="http://tempuri.org/IsrvWDog/WSubscribeCallBacksResponse")]
        System.Threading.Tasks.Task<CommunicationResult> WSubscribeCallBacksAsync(string guid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WUnsubscribeCallBacks", ReplyAction="http://tempuri.org/IsrvWDog/WUnsubscribeCallBacksResponse")]
        CommunicationResult WUnsubscribeCallBacks(string guid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WUnsubscribeCallBacks", ReplyAction="http://tempuri.org/IsrvWDog/WUnsubscribeCallBacksResponse")]
        System.Threading.Tasks.Task<CommunicationResult> WUnsubscribeCallBacksAsync(string guid);
        
        // CODEGEN: Generating message contract since the wrapper name (LicValuesVerificationRequest) of message LicValuesVerificationRequest does not match the default value (LicValuesVerification)
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/LicValuesVerification", ReplyAction="http://tempuri.org/IsrvWDog/LicValuesVerificationResponse")]
        LicValuesVerificationResponse LicValuesVerification(LicValuesVerificationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/LicValuesVerification", ReplyAction="http://tempuri.org/IsrvWDog/LicValuesVerificationResponse")]
        System.Threading.Tasks.Task<LicValuesVerificationResponse> LicValuesVerificationAsync(LicValuesVerificationRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WKeepAlive", ReplyAction="http://tempuri.org/IsrvWDog/WKeepAliveResponse")]
        CommunicationResult WKeepAlive(string guid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IsrvWDog/WKeepAlive", ReplyAction="http://tempuri.org/IsrvWDog/WKeepAliveResponse")]
        System.Threading.Tasks.Task<CommunicationResult> WKeepAliveAsync(string guid);
    }
   
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IsrvWDogCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IsrvWDog/CallBackCommands")]
        void CallBackCommands(Cmd[] cmd);
    }
}
