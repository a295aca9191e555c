// Stand-in for the EAI LogService: a ServiceHost that implements the ILogService contract of
// RENLETEC.CommonUtilities on basicHttpBinding and records every LogRequest it receives.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using RENLETEC.CommonUtilities.EAI.LogService;

namespace Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EAILogService : ILogService
    {
        /// <summary>
        /// The arguments of every LogRequest received, oldest first: Message, mode, CreateDate,
        /// LoggerName, LogfilePrefix, CallerIP.
        /// </summary>
        public static readonly List<object[]> Received = new List<object[]>();

        private static ServiceHost _host;

        public static void Start(string address)
        {
            _host = new ServiceHost(new EAILogService(), new Uri(address));
            _host.AddServiceEndpoint(typeof(ILogService), new BasicHttpBinding(), "");
            _host.Open();
        }

        public void LogRequest(string Message, string mode, DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP)
        {
            lock (Received)
            {
                Received.Add(new object[] { Message, mode, CreateDate, LoggerName, LogfilePrefix, CallerIP });
            }
            Program.Record("EAI LogService", mode + " | " + CreateDate.ToString("s") + " | " + LoggerName + " | " + LogfilePrefix + " | " + CallerIP + " | " + Message);
        }
    }
}
