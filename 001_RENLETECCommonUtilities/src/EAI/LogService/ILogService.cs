namespace RENLETEC.CommonUtilities.EAI.LogService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="EAI.LogService.ILogService")]
    public interface ILogService {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/ILogService/LogRequest")]
        void LogRequest(string Message, string mode, System.DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP);
    }
}
