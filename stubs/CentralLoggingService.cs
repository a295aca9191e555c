// Stand-in for the central logging service: takes the POSTs of RENLETEC.Logging.Client's
// ServiceProxy at {WCFLoggingService_URL}/Log, a LogPOCO serialized as XML inside the CDATA of a
// serialized <string>, and records every entry it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using RENLETEC.Logging.Client;

namespace Stubs
{
    public static class CentralLoggingService
    {
        /// <summary>
        /// Every LogPOCO received, oldest first.
        /// </summary>
        public static readonly List<LogPOCO> Received = new List<LogPOCO>();

        private static HttpListener _listener;

        public static void Start(string prefix)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static void Serve()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LogPOCO));
            while (true)
            {
                HttpListenerContext context = _listener.GetContext();
                try
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        body = reader.ReadToEnd();
                    }
                    if (!context.Request.Url.AbsolutePath.EndsWith("/Log"))
                        throw new InvalidOperationException("No such operation: " + context.Request.Url.AbsolutePath);
                    LogPOCO entry = (LogPOCO)serializer.Deserialize(new StringReader(XElement.Parse(body).Value));
                    lock (Received)
                    {
                        Received.Add(entry);
                    }
                    Program.Record("central logging", entry.Type + " | " + entry.Title + " | " + entry.Message + " | " + entry.LocatorGUID
                        + (entry.GeneralException == null ? "" : " | " + entry.GeneralException.Message.Split('\n')[0].Trim()));
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    Program.Record("central logging", "refused: " + ex.Message);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }
    }
}
