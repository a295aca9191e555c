using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// POCO that will transport LogEntity across the wire
    /// </summary>
    [Serializable]
    public class LogPOCO
    {
        private short _eventID;
        private string _title = "";
        private string _locatorGUID = "";
        private string _message = "";
        private string _clientIpAddress = "";
        private string _serverIpAddress = "";
        private string _source = "";
        private string _logUser = "";
        private byte _type = 10;        
        private bool _hasWebException;
        private string _browser = "";
        private string _httpUserAgent = "";
        private string _machineName = "";
        private string _sessionKeys = "";
        private string _requestHeaderKeys = "";
        private string _requestFormKeys = "";
        private string _requestQueryString = "";
        private string _requestServerVariableKeys = "";
        private string _requestURLReferer = "";
        private string _requestURL = "";
        private System.Reflection.Assembly _assembly;
        private string _assemblyName = "";
        private string _assemblyFullName = "";
        private string _assemblyPublicKey = "";
        private string _assemblyVersion = "";
        private DateTime _startTime;
        private DateTime _endTime;
        private string _requestor = "";        
        private GeneralExceptionPOCO _generalException;        
        private Exception _exception;

        /// <summary>
        /// Constructor
        /// </summary>
        public LogPOCO()
        {
            this.GeneralException = null;
        }
        
        /// <summary>
        /// Title of the Log Event
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public short EventID
        {
            get { return _eventID; }
            set { _eventID = value; }
        }

        /// <summary>
        /// GUID that identifies the Log Event
        /// </summary>
        public string LocatorGUID
        {
            get { return _locatorGUID; }
            set { _locatorGUID = value; }
        }

        /// <summary>
        /// Message that is the content of the Log Event
        /// </summary>
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// IP address of the client
        /// </summary>
        public string ClientIpAddress
        {
            get { return _clientIpAddress; }
            set { _clientIpAddress = value; }
        }

        /// <summary>
        /// IP address of the server
        /// </summary>
        public string ServerIpAddress
        {
            get { return _serverIpAddress; }
            set { _serverIpAddress = value; }
        }

        /// <summary>
        /// Assembly Name
        /// </summary>
        public string Source
        {
            get { return _source; }
            set { _source = value; }
        }

        /// <summary>
        /// username of the user who tripped the event
        /// </summary>
        public string LogUser
        {
            get { return _logUser; }
            set { _logUser = value; }
        }

        /// <summary>
        /// Type of Log Event
        /// </summary>
        public LoggingType Type
        {
            get { return (LoggingType)_type; }
            set { _type = Convert.ToByte(value); }
        }

        
        /// <summary>
        /// Flag indicating if there is more meta-data for the Log
        /// </summary>
        public bool HasWebException
        {
            get { return _hasWebException; }
            set { _hasWebException = value;}
        }

        /// <summary>
        /// User's Browser
        /// </summary>
        public string Browser
        {
            get {return this._browser;}
            set {this._browser = value;}
        }

        /// <summary>
        /// User's HTTP User Agent
        /// </summary>
        public string HTTPUserAgent
        {
            get { return this._httpUserAgent; }
            set { this._httpUserAgent = value; }
        }

        /// <summary>
        /// Name of Machine triggering the event
        /// </summary>
        public string MachineName
        {
            get { return this._machineName; }
            set { this._machineName = value; }
        }

        /// <summary>
        /// HTTP Session keys/values from the web exception
        /// </summary>
        public string SessionKeys
        {
            get { return _sessionKeys; }
            set { _sessionKeys = value; }
        }

        /// <summary>
        /// HTTP Request Header keys/values from the web exception
        /// </summary>
        public string RequestHeaderKeys
        {
            get { return _requestHeaderKeys; }
            set { _requestHeaderKeys = value; }
        }

        /// <summary>
        /// HTTP Request Form keys/values from the web exception
        /// </summary>
        public string RequestFormKeys
        {
            get { return _requestFormKeys; }
            set { _requestFormKeys = value; }
        }

        /// <summary>
        /// HTTP Request Querystring keys/values from the web exception
        /// </summary>
        public string RequestQueryString
        {
            get { return _requestQueryString; }
            set { _requestQueryString = value; }
        }

        /// <summary>
        /// HTTP Request Server Variable keys/values from the web exception
        /// </summary>
        public string RequestServerVariableKeys
        {
            get { return _requestServerVariableKeys; }
            set { _requestServerVariableKeys = value; }
        }

        /// <summary>
        /// HTTP Request URL Referer from the web exception
        /// </summary>
        public string RequestURLReferer
        {
            get { return _requestURLReferer; }
            set { _requestURLReferer = value; }
        }

        /// <summary>
        /// HTTP Request URL from the web exception
        /// </summary>
        public string RequestURL
        {
            get { return _requestURL; }
            set { _requestURL = value; }
        }

        [XmlIgnore]
        public System.Reflection.Assembly Assembly
        {
            get { return _assembly; }
            set { _assembly = value; }
        }

        public string AssemblyName
        {
            get { return _assemblyName; }
            set { _assemblyName = value; }
        }

        public string AssemblyFullName
        {
            get { return _assemblyFullName; }
            set { _assemblyFullName = value; }
        }

        public string AssemblyPublicKey
        {
            get { return _assemblyPublicKey; }
            set { _assemblyPublicKey = value; }
        }

        public string AssemblyVersion
        {
            get { return _assemblyVersion; }
            set { _assemblyVersion = value; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

        public string Requestor
        {
            get { return _requestor; }
            set { _requestor = value; }
        }

        /// <summary>
        /// Log Entity's exception property
        /// </summary>
        public GeneralExceptionPOCO GeneralException
        {
            get { return _generalException; }
            set { _generalException = value; }
        }

        /// <summary>
        /// The original exception with all its data
        /// </summary>
        [XmlIgnore]
        public Exception Exception
        {
            get { return _exception;}
            set { _exception = value; }
        }

        /// <summary>
        /// Gets assembly information
        /// </summary>
        /// <param name="assembly">Assembly which to be interrogated</param>
        public void GetAssemblyInfo(System.Reflection.Assembly assembly)
        {
            this._assemblyFullName = assembly.GetName().ToString();
            this._assemblyName = assembly.ManifestModule.Name;
            this._assemblyPublicKey = BitConverter.ToString(assembly.GetName().GetPublicKey()).Replace("-", "");
            this._assemblyVersion = assembly.GetName().Version.ToString();
            this._source = assembly.ManifestModule.Name;
        }

        /// <summary>
        /// Gets information from stack frame if assembly is not directly available
        /// </summary>
        /// <param name="frame">Stack frame</param>
        public void GetAssemblyInfo(System.Diagnostics.StackFrame frame)
        {
            this._assemblyFullName = frame.GetMethod().DeclaringType.Assembly.GetName().ToString();
            this._assemblyName = frame.GetMethod().DeclaringType.Assembly.ManifestModule.Name;
            this._assemblyPublicKey = BitConverter.ToString(frame.GetMethod().DeclaringType.Assembly.GetName().GetPublicKey()).Replace("-", "");
            this._assemblyVersion = frame.GetMethod().DeclaringType.Assembly.GetName().Version.ToString();
            this._source = frame.GetMethod().DeclaringType.Assembly.ManifestModule.Name;
        }
    }
}
