/*
 * Sends one LogPOCO to the logging service as an HTTP POST. Post serializes the entity with
 * XmlSerializer, so the properties marked XmlIgnore, Assembly and Exception, are left out. It then
 * wraps that XML as text in a CDATA section inside a single string element and uploads it
 * synchronously to the URI given at construction.
 */
using System;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// Service Proxy Class for Calling Logging Service
    /// </summary>
    internal class ServiceProxy 
    {
        /// <summary>
        /// The full endpoint address, for example the configured base URL followed by /Log.
        /// </summary>
        private string _uri;
        /// <summary>
        /// Consructor
        /// </summary>
        /// <param name="uri">The full uri to the endpoint</param>
        public ServiceProxy(string uri)
        {
            this._uri = uri;
        }

        /// <summary>
        /// Post entity to logging service
        /// </summary>
        public void Post(LogPOCO  l)
        {
            using(System.Net.WebClient wc = new System.Net.WebClient())
            {
                wc.BaseAddress = this._uri;
                wc.Headers.Add("Content-Type", "application/xml; charset=utf-8");                
                string  data = null; 
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(typeof(LogPOCO));
                    x.Serialize(stream, l);
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(stream)) {
                        // Serialize leaves the stream positioned at its end, so the position must
                        // go back to 0 before reading, or the data would be empty.
                        stream.Position = 0;
                        data = sr.ReadToEnd();
                    }
                }
                // The payload is the XML form of a single string in the Microsoft serialization
                // namespace, so the service receives the LogPOCO XML as text rather than as
                // elements.
                string body = "<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\"><![CDATA[" + data + "]]></string>";
                // Blocks until the response arrives, and HTTP or network errors are thrown to the
                // caller.
                wc.UploadString(this._uri, "POST", body);
            }
        }

        private void wc_UploadStringCompleted(object sender, System.Net.UploadStringCompletedEventArgs e)
        {
        }
    }
}
