namespace RENLETEC.CommonUtilities.EAI.LogService {
    using System;


    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class LogServiceClient : System.ServiceModel.ClientBase<RENLETEC.CommonUtilities.EAI.LogService.ILogService>, RENLETEC.CommonUtilities.EAI.LogService.ILogService {
        
        public LogServiceClient() {
        }
        
        public LogServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LogServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public void LogRequest(string Message, string mode, System.DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP) {
            base.Channel.LogRequest(Message, mode, CreateDate, LoggerName, LogfilePrefix, CallerIP);
        }
    }
}
