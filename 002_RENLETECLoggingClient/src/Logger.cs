/*
 * Builds a LogPOCO for one log event and posts it to a logging service, returning the event's
 * locator GUID. All Log overloads funnel into the twelve-argument short-eventId overload, passing
 * null or empty values for anything the caller omits. That overload checks the appSettings switch
 * for the event type, fills in assembly, IP, user and GUID details, and optionally adds HTTP
 * request and session data. It then turns an Error's exception chain into GeneralExceptionPOCO
 * objects and hands the entity to ServiceProxy.Post. Any failure is written to the Windows event
 * log and rethrown to the caller.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using System.Xml.Serialization;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// Logging Class for resolving inputs and handling logging calls
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Holds the locator GUID of the last event logged on this thread. Because the field is
        /// thread-static, its initializer runs only on the thread that initializes the class; other
        /// threads read null until Log assigns it.
        /// </summary>
        [ThreadStatic]
        public static string LastGuid = string.Empty;
        
        #region Public methods

        #region Log overloads

        /// <summary>
        /// Sets the type as Error, title as empty, and message as the exception message.
        /// </summary>
        /// <param name="ex">The Exception that has been thrown</param>
        public static string Log(Exception ex)
        {
            // Reads ex.Message directly, so ex must not be null. The literal 2 binds to the int
            // eventId overload.
            return Log(LoggingType.Error, 2, "", ex.Message, null, ex, null, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// Sets the type as Information, title as the message, and message as the message.
        /// </summary>
        /// <param name="message">The Message for the log event</param>
        public static string Log(string message)
        {
            // The message is used both as the title and as the body.
            return Log(LoggingType.Information, 2, message, message, null, null, null, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// Overload to support logging information from a Log Entity.
        /// </summary>
        /// <param name="logEntity">Log Entity holding all information that needs to be logged.</param>
        public static string Log(LogPOCO logEntity)
        {
            // Copies the entity's fields into the full overload, which builds a fresh LogPOCO.
            // Only these twelve values reach the service; any other fields already set on
            // logEntity are ignored.
            return Log(logEntity.Type, logEntity.EventID, logEntity.Title, logEntity.Message, logEntity.LogUser, logEntity.Exception, logEntity.ClientIpAddress, logEntity.StartTime, logEntity.EndTime, logEntity.Assembly, logEntity.Requestor, logEntity.LocatorGUID);
        }

        /// <summary>
        /// Fills in a null assembly and empty requestor and locator GUID. An empty locator makes
        /// the full overload generate a new GUID.
        /// </summary>
        public static string Log(LoggingType type, short eventId, string title, string message, string username, Exception ex, string clientIpAddress, DateTime startTime, DateTime endTime)
        {
            return Log(type, eventId, title, message, username, ex, clientIpAddress, startTime, endTime, null, string.Empty, string.Empty);
        }

        /// <summary>
        /// Logs an event with the given details.
        /// </summary>
        /// <param name="type">Category/Severity of Event</param>
        /// <param name="title">Title of Event</param>
        /// <param name="message">Message of Event</param>
        public static string Log(LoggingType type, int eventId, string title, string message, string username, Exception ex, string clientIpAddress, DateTime startTime, DateTime endTime)
        {
            // Narrows eventId to short with an unchecked cast, so values outside -32768..32767
            // wrap around.
            return Log(type, (short)eventId, title, message, username, ex, clientIpAddress, startTime, endTime, null, string.Empty, string.Empty);
        }

        public static string Log(LoggingType type, int eventId, string title, string message, string username, Exception ex, string clientIpAddress, DateTime startTime, DateTime endTime, System.Reflection.Assembly assembly, string requestor, string locatorGUID)
        {
            // The short cast makes this call pick the short overload below, which does the actual
            // work.
            return Log(type, (short)eventId, title, message, username, ex, clientIpAddress, startTime, endTime, assembly, requestor, locatorGUID);
        }

        /// <summary>
        /// Logs an event with the given details.
        /// </summary>
        /// <param name="type">Category/Severity of Event</param>
        /// <param name="title">Title of Event</param>
        /// <param name="message">Message of Event</param>
        public static string Log(LoggingType type, short eventId, string title, string message, string username, Exception ex, string clientIpAddress, DateTime startTime, DateTime endTime, System.Reflection.Assembly assembly, string requestor, string locatorGUID)
        {
            try
            {                
                // When the type is switched off, a fresh GUID is returned but nothing is sent, and
                // neither LastGuid nor ex.Data is touched.
                if (IsLoggingConfigStatus(type) == false) 
                    return Guid.NewGuid().ToString();

                #region Setup Variables

                HttpContext context = System.Web.HttpContext.Current;
                LogPOCO logEntity = new LogPOCO();
                logEntity.EventID = eventId;
                logEntity.Title = title == null ? string.Empty : title;
                // With no assembly supplied, the caller's assembly is found by walking the stack.
                if (assembly == null)
                    Logger.GetCallingType(logEntity);
                else
                    logEntity.GetAssemblyInfo(assembly);
                logEntity.ServerIpAddress = GetServerIPAddress();
                logEntity.ClientIpAddress = GetClientIPAddress(clientIpAddress);
                logEntity.Message = message == null ? string.Empty : message;
                logEntity.LogUser = GetUserName(username);
                logEntity.Type = type;

                // A caller-supplied GUID lets several events share one locator; otherwise each
                // event gets a new one.
                if (string.IsNullOrEmpty(locatorGUID))
                    logEntity.LocatorGUID = Guid.NewGuid().ToString();
                else
                    logEntity.LocatorGUID = locatorGUID;

                //Add a log GUID to the exception data dictionary
                if (ex != null)
                    ex.Data["LocatorGUID"] = logEntity.LocatorGUID;

                //Remember the last log GUID
                Logger.LastGuid = logEntity.LocatorGUID;

                // Requestor is stored as given, null included.
                logEntity.Requestor = requestor;

                #endregion

                #region Web Exception Processing

                // Request data is gathered only inside an ASP.NET request and never for
                // Instrumentation events.
                if (context != null && type != LoggingType.Instrumentation)
                {
                    // Convert.ToBoolean throws on any text other than true or false, ignoring
                    // case; the outer catch then logs that error and rethrows it.
                    if (System.Configuration.ConfigurationManager.AppSettings.Get(VERBOSE_WEBEXCEPTION) != null && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get(VERBOSE_WEBEXCEPTION)) == true)
                    {
                        logEntity.HasWebException = true;
                        logEntity.MachineName = context.Server.MachineName;
                        // Runs outside the inner try, so an exception while reading the session
                        // reaches the outer catch.
                        logEntity.SessionKeys = ProcessSessionKeys(context.Session).ToString();
                        // If any request read below throws, the fields already set keep their
                        // values, the rest stay empty, and logging continues.
                        try
                        {
                            logEntity.HTTPUserAgent = context.Request.UserAgent;
                            logEntity.Browser = context.Request.Browser.Browser;
                            logEntity.RequestHeaderKeys = ProcessKeys(context.Request.Headers).ToString();
                            // Every form value is replaced by HIDDEN_VALUE; only the field names
                            // are logged.
                            logEntity.RequestFormKeys = ProcessKeys(context.Request.Form, true).ToString();
                            logEntity.RequestQueryString = ProcessKeys(context.Request.QueryString).ToString();
                            logEntity.RequestServerVariableKeys = ProcessKeys(context.Request.ServerVariables).ToString();
                            logEntity.RequestURLReferer = context.Request.UrlReferrer == null ? string.Empty : context.Request.UrlReferrer.ToString();
                            logEntity.RequestURL = context.Request.Url == null ? string.Empty : context.Request.Url.ToString();
                        }
                        catch
                        {

                        }
                    }
                }
                else
                {
                    logEntity.HasWebException = false;
                }

                #endregion

                #region Exception Processing

                // Only Error events carry exception details, so an exception passed with another
                // type is not sent. A null ex leaves GeneralException null.
                if (type == LoggingType.Error)
                {
                    logEntity.GeneralException = Logger.ProcessExceptions(ex);
                }

                #endregion

                #region Instrumentation Processing

                // Timings are copied only for Instrumentation events; for every other type they
                // keep DateTime's default value.
                if (type == LoggingType.Instrumentation)
                {
                    logEntity.StartTime = startTime;
                    logEntity.EndTime = endTime;
                }

                #endregion

                #region Call Logging Service

                ServiceProxy proxy;
                try
                {
                    // AppSettings.Get returns null for a missing key, and calling ToString on that
                    // null throws the NullReferenceException caught below.
                    proxy = new ServiceProxy(System.Configuration.ConfigurationManager.AppSettings.Get(LOGGINGSERVICE_URL).ToString() + "/Log");
                }
                catch (NullReferenceException nrex) //Check for missing config item
                {
                    string configPath = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                    // Keeps only the config file's name. For example, a path ending in
                    // \Site.exe.config gives Site.exe.config.
                    string config = configPath.Substring(configPath.LastIndexOf("\\") + 1);
                    throw new Exception("WCFLoggingService_URL is missing from your .config file - '" + config + "'", nrex);
                }

                // Post blocks until the service responds, and a transport failure throws into the
                // catch below.
                proxy.Post(logEntity);
                return logEntity.LocatorGUID;
                #endregion
            }
            catch (Exception ex2)
            {
                // Records the failure in the Windows event log before rethrowing, so logging
                // errors still reach the caller.
                WriteToEvent(ex2, "RENLETEC.Logging.Client Exception");
                throw;
            }
        }
        #endregion

        #region Helpers

        public static string GetUserName(string userName)
        {
            string result;
            // An explicit name always wins. Otherwise the request's logon identity is used inside
            // a web request, and the process's Windows identity outside one.
            if (string.IsNullOrEmpty(userName))
            {
                if (HttpContext.Current != null)
                {
                    try
                    {
                        result = HttpContext.Current.Request.LogonUserIdentity.Name;
                    }
                    catch
                    {
                        // Falls back to the empty or null value that was passed in.
                        result = userName;
                    }
                }
                else
                {
                    result = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                }
            }
            else
            {
                result = userName;
            }
            return result;
        }

        public static string GetServerIPAddress()
        {
            string result = string.Empty;
            // Every IPv4 address overwrites the previous one, so the last IPv4 entry for the host
            // wins. The result is empty if the host has none.
            foreach (System.Net.IPAddress ipAddress in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
            {
                if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    result = ipAddress.ToString();
                }
            }
            return result;
        }

        public static string GetClientIPAddress(string clientIpAddress)
        {
            try
            {
                HttpContext context = System.Web.HttpContext.Current;
                // A caller-supplied address skips all lookups.
                if (!string.IsNullOrEmpty(clientIpAddress))
                {
                    return clientIpAddress;
                }
                if ((context != null))
                {
                    if ((context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null) && (context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != ""))
                    {
                        // The X-Forwarded-For header is returned unparsed, so it may hold more
                        // than one address.
                        return (context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]);
                    }
                    else
                    {
                        return GetIP4ClientAddress();                       
                    }
                }
                return GetIP4ClientAddress();
            }
            catch
            {
                // On any failure, the caller's value comes back, which may be null or empty.
                return clientIpAddress;
            }
        }

        private static string GetIP4ClientAddress()
        {
            string result = string.Empty;
            try
            {
                if (HttpContext.Current != null)
                {
                    // Looks up the request's UserHostAddress and keeps the first IPv4 result.
                    var ipAddresses = System.Net.Dns.GetHostAddresses(HttpContext.Current.Request.UserHostAddress);
                    foreach (var ipAddress in ipAddresses)
                    {
                        if (ipAddress.AddressFamily.ToString() == "InterNetwork")
                        {
                            result = ipAddress.ToString();
                            break;
                        }
                    }
                }
                if (result != string.Empty)
                {
                    return result;
                }
                else
                {
                    // Inside a web request, an empty array is used, so a client with no IPv4
                    // address yields NO IPV4 FOUND rather than the server's own address. Outside a
                    // request, the first IPv4 address of the local host is used.
                    var hostAddresses = HttpContext.Current != null ? new System.Net.IPAddress[0] : System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                    foreach (var hostAddress in hostAddresses)
                    {
                        if (hostAddress.AddressFamily.ToString() == "InterNetwork")
                        {
                            result = hostAddress.ToString();
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(result))
                    {
                        return "NO IPV4 FOUND";
                    }
                }
            }
            catch { }
            // A lookup that throws returns whatever was found before the failure, usually the
            // empty string.
            return result;
        }

        #endregion

        /// <summary>
        /// Recurses to the innermost exception first, then wraps each level around its inner copy.
        /// For example, A wrapping B wrapping C gives A at level 0 pointing to B at level 1, which
        /// points to C at level 2. Convert.ToByte throws OverflowException beyond 255 levels.
        /// </summary>
        public static GeneralExceptionPOCO ProcessExceptions(Exception ex, byte stackLevel = 0)
        {
            if (ex == null)
                return null;
            GeneralExceptionPOCO wcfex = null;
            if (ex.InnerException != null)
                wcfex = ProcessExceptions(ex.InnerException, Convert.ToByte(stackLevel + 1));
            GeneralExceptionPOCO e = CreateException(ex, stackLevel);
            e.InnerException = wcfex;
            return e;
        }

        /// <summary>
        /// Checks the Config File to see if this type of event should be logged
        /// </summary>
        /// <param name="type">Type of Logging Event</param>
        /// <returns>True if this event should be logged, otherwise false</returns>
        private static bool IsLoggingConfigStatus(LoggingType type)
        {
            // A type is disabled only when its key is present and parses as false; a missing key
            // means enabled. The same key lookup is made twice.
            if (type == LoggingType.Information && System.Configuration.ConfigurationManager.AppSettings.Get(INFORMATION_KEY) != null && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get(INFORMATION_KEY)) == false)
            {
                return false;
            }
            if (type == LoggingType.Error && System.Configuration.ConfigurationManager.AppSettings.Get(ERROR_KEY) != null && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get(ERROR_KEY)) == false)
            {
                return false;
            }
            if (type == LoggingType.Instrumentation && System.Configuration.ConfigurationManager.AppSettings.Get(INSTRUMENTATION_KEY) != null && Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get(INSTRUMENTATION_KEY)) == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the assembly information for the calling object based on stack frames
        /// </summary>
        /// <param name="logEntity">LogEntityPOCO that will hold stack frame information</param>
        private static void GetCallingType(LogPOCO logEntity)
        {
            // Frames start at this method, so the first ones belong to this logging assembly and
            // are skipped.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            System.Diagnostics.StackFrame[] frames = st.GetFrames();
            string currentAssembly = System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name;
            if (frames != null)
            {
                foreach (System.Diagnostics.StackFrame frame in frames)
                {
                    System.Reflection.Assembly asm = frame.GetMethod().DeclaringType.Assembly;
                    string asmName = asm.ManifestModule.Name;
                    // The first frame from an assembly that is neither this one nor mscorlib.dll
                    // supplies the assembly details.
                    if (asmName != currentAssembly && asmName != "mscorlib.dll")
                    {
                        logEntity.GetAssemblyInfo(frame);
                        break;
                    }
                    // If mscorlib.dll is reached first, the config file name is used instead. For
                    // example, Site.exe.config becomes Site.exe. AssemblyPublicKey and
                    // AssemblyVersion stay empty in that case.
                    if (asmName == "mscorlib.dll")
                    {
                        string configPath = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                        string config = configPath.Substring(configPath.LastIndexOf("\\") + 1).Replace(".config", "");
                        logEntity.AssemblyName = config;
                        logEntity.AssemblyFullName = config;
                        logEntity.Source = config;
                        break;
                    }
                }
            }
            // If no frame matches, the assembly fields keep their empty defaults.
            return;
        }

        /// <summary>
        /// Does processing of http session keys/values
        /// </summary>
        /// <param name="session">HttpSessionState Object</param>
        /// <returns>Formated string with Key/Value Pairs inside</returns>
        private static System.Text.StringBuilder ProcessSessionKeys(System.Web.SessionState.HttpSessionState session)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (session != null)
            {
                foreach (string key in session.Keys)
                {
                    if (session[key] != null)
                    {
                        try
                        {
                            // Each entry becomes one "key: value" line. A value whose ToString
                            // throws is written as N/A, and a null value as NULL.
                            sb.Append(key + ": " + session[key].ToString() + System.Environment.NewLine);
                        }
                        catch
                        {
                            sb.Append(key + ": " + "N/A" + System.Environment.NewLine);
                        }
                    }
                    else
                    {
                        sb.Append(key + ": NULL" + System.Environment.NewLine);
                    }
                }
            }
            return sb;
        }

        /// <summary>
        /// Does processing of Http Header/Form/Querystring/Servervariables keys/values
        /// </summary>
        /// <param name="col">Name Value Collection from Http Context</param>
        /// <param name="hideValues">True to hide every value; the values of SECRET_KEYS are always hidden</param>
        /// <returns>Formated string with Key/Value Pairs inside</returns>
        private static System.Text.StringBuilder ProcessKeys(NameValueCollection col, bool hideValues = false)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < col.Count; i++)
            {
                // Entries with null or empty values are left out entirely, key included.
                if (!string.IsNullOrEmpty(col.Get(i)))
                    sb.Append(col.GetKey(i) + ": " + (hideValues || SECRET_KEYS.Contains(col.GetKey(i), StringComparer.OrdinalIgnoreCase) ? HIDDEN_VALUE : col.Get(i)) + System.Environment.NewLine);

            }
            return sb;
        }

        /// <summary>
        /// Creates a GeneralExceptionPOCO from Exception
        /// </summary>
        /// <param name="ex">Exception to be processed</param>
        /// <returns>GeneralExceptionPOCO returned for processing process method</returns>
        private static GeneralExceptionPOCO CreateException(Exception ex, byte stackLevel)
        {
            GeneralExceptionPOCO e = new GeneralExceptionPOCO();
            // The message is followed by a blank line and then the ex.Data lines. For the
            // top-level exception these include the LocatorGUID entry that Log added.
            e.Message = ex.Message + System.Environment.NewLine + System.Environment.NewLine + ProcessData(ex);
            e.Source = ex.Source;
            e.StackTrace = ex.StackTrace;
            e.TargetSite = ex.TargetSite == null ? string.Empty : ex.TargetSite.ToString();
            e.StackLevel = stackLevel;
            return e;
        }

        /// <summary>
        /// Parses key/value pairs from within an exception and combines into a string
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>String of key/value pairs from exception</returns>
        private static string ProcessData(Exception ex)
        {
            string data = "";
            if (ex.Data != null)
            {
                foreach (System.Collections.DictionaryEntry s in ex.Data)
                {
                    // Entries whose key or value is null are skipped; each remaining entry adds
                    // one "key: value" line.
                    if (s.Key != null && s.Value != null)
                        data += s.Key.ToString() + ": " + s.Value.ToString() + System.Environment.NewLine;
                }
            }
            return data;
        }

        /// <summary>
        /// Writes out eventlog information
        /// </summary>
        /// <param name="ex">Exception to be written, may be null</param>
        /// <param name="message">Message to be written</param>
        private static void WriteToEvent(Exception ex, string message)
        {
            // Entries are written under this event source.
            string source = "RENLETEC.Logging.Client";
            string log = "AppDomain: " + AppDomain.CurrentDomain.BaseDirectory + " Message: " + message;
            if (ex != null)
                System.Diagnostics.EventLog.WriteEntry(source, log + System.Environment.NewLine + ex.ToString());
            else
                System.Diagnostics.EventLog.WriteEntry(source, log + System.Environment.NewLine);

        }
        #region Const Keys
        /// <summary>
        /// The three switches are read by IsLoggingConfigStatus and take effect only when present
        /// and set to false.
        /// </summary>
        private const string INFORMATION_KEY = "WCFLoggingService_Informational_IsEnabled";
        private const string ERROR_KEY = "WCFLoggingService_Error_IsEnabled";
        private const string INSTRUMENTATION_KEY = "WCFLoggingService_Instrumentation_IsEnabled";
        /// <summary>
        /// Base URL of the service; Log appends /Log to it.
        /// </summary>
        private const string LOGGINGSERVICE_URL = "WCFLoggingService_URL";
        /// <summary>
        /// Must be present and true for request and session data to be collected.
        /// </summary>
        private const string VERBOSE_WEBEXCEPTION = "Verbose_WebException";
        private const string HIDDEN_VALUE = "(hidden)";
        /// <summary>
        /// Header and server-variable names whose values are always replaced by HIDDEN_VALUE.
        /// </summary>
        private static readonly string[] SECRET_KEYS = { "Authorization", "Cookie", "HTTP_AUTHORIZATION", "HTTP_COOKIE", "AUTH_PASSWORD", "ALL_HTTP", "ALL_RAW" };
        #endregion
        #endregion

    }
}
