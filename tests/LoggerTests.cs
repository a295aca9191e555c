/*
 * Tests Logger and LoggerCOM. Each test logs something and then finds the LogPOCO that reached
 * CentralLoggingService by its locator GUID, where Received asks for exactly one match. The tests
 * that change configuration make their calls inside StandIns.WithSetting or StandIns.WithConfig.
 * The web test also sets HttpContext.Current, so that Logger sees a fake ASP.NET POST request
 * built by PostRequest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using RENLETEC.Logging.Client;
using Stubs;
using Xunit;

public class LoggerTests
{
    public LoggerTests()
    {
        StandIns.Start();
    }

    /// <summary>
    /// The listener thread adds to Received, so the list is read under the same lock. Single throws
    /// when the GUID was never posted or was posted twice. This is called right after Log returns,
    /// so the tests rely on the post having arrived by then.
    /// </summary>
    private static LogPOCO Received(string guid)
    {
        lock (CentralLoggingService.Received)
        {
            return CentralLoggingService.Received.Single(e => e.LocatorGUID == guid);
        }
    }

    [Fact]
    public void LogMessagePostsInformation()
    {
        string guid = Logger.Log("Nightly import started");

        LogPOCO entry = Received(guid);
        Assert.Equal(LoggingType.Information, entry.Type);
        Assert.Equal("Nightly import started", entry.Title);
        Assert.Equal("Nightly import started", entry.Message);
        Assert.Equal("RENLETEC.Tests.dll", entry.AssemblyName);
        // The test assembly has no strong name, so its public key is empty, while the xunit.assert
        // assembly used below has one.
        Assert.Equal("", entry.AssemblyPublicKey);
        Assert.Equal(guid, Logger.LastGuid);
    }

    [Fact]
    public void LogExceptionPostsTheInnerExceptionChain()
    {
        Exception ex = new InvalidOperationException("Order failed", new TimeoutException("Queue timed out"));

        LogPOCO entry = Received(Logger.Log(ex));

        Assert.Equal(LoggingType.Error, entry.Type);
        Assert.Equal("Order failed", entry.Message);
        Assert.StartsWith("Order failed", entry.GeneralException.Message);
        Assert.Contains("LocatorGUID: " + entry.LocatorGUID, entry.GeneralException.Message);
        Assert.StartsWith("Queue timed out", entry.GeneralException.InnerException.Message);
        // The first inner exception is at level 1, and the chain stops there because the test
        // exception has only one inner exception.
        Assert.Equal(1, entry.GeneralException.InnerException.StackLevel);
        Assert.Null(entry.GeneralException.InnerException.InnerException);
    }

    [Fact]
    public void LogEntityKeepsAssemblyRequestorAndGuid()
    {
        string guid = Guid.NewGuid().ToString();
        // The caller chooses the GUID here, and Log must return that same GUID rather than make a
        // new one.
        LogPOCO logEntity = new LogPOCO { Type = LoggingType.Information, Title = "Billing", Message = "Invoice sent", Assembly = typeof(Assert).Assembly, Requestor = "billing-job", LocatorGUID = guid };

        Assert.Equal(guid, Logger.Log(logEntity));

        LogPOCO entry = Received(guid);
        Assert.Equal("xunit.assert.dll", entry.AssemblyName);
        Assert.StartsWith("0024000004800000", entry.AssemblyPublicKey);
        Assert.Equal("billing-job", entry.Requestor);
        Assert.Equal(guid, Logger.LastGuid);
    }

    [Fact]
    public void InstrumentationKeepsStartAndEndTimes()
    {
        DateTime start = new DateTime(2026, 3, 5, 8, 0, 0);
        DateTime end = start.AddSeconds(42);

        LogPOCO entry = Received(Logger.Log(LoggingType.Instrumentation, 7, "Import", "Import timing", "batch", null, "client-host", start, end));

        Assert.Equal(LoggingType.Instrumentation, entry.Type);
        Assert.Equal(start, entry.StartTime);
        Assert.Equal(end, entry.EndTime);
        Assert.Equal("batch", entry.LogUser);
        Assert.Equal("client-host", entry.ClientIpAddress);
    }

    [Fact]
    public void DisabledTypesAreNotPosted()
    {
        StandIns.WithSetting("WCFLoggingService_Informational_IsEnabled", "false", () =>
        StandIns.WithSetting("WCFLoggingService_Error_IsEnabled", "false", () =>
        StandIns.WithSetting("WCFLoggingService_Instrumentation_IsEnabled", "false", () =>
        {
            foreach (LoggingType type in new[] { LoggingType.Information, LoggingType.Error, LoggingType.Instrumentation })
            {
                // DateTime.MinValue is passed for both times, since timing does not matter for
                // these types.
                string guid = Logger.Log(type, 2, "Off", "Not posted", null, null, null, DateTime.MinValue, DateTime.MinValue);

                Assert.True(Guid.TryParse(guid, out Guid parsed));
                // A disabled type still returns a new, valid GUID, but LastGuid is not set to it
                // and nothing is posted.
                Assert.NotEqual(guid, Logger.LastGuid);
                lock (CentralLoggingService.Received)
                {
                    Assert.DoesNotContain(CentralLoggingService.Received, e => e.LocatorGUID == guid);
                }
            }
        })));
    }

    [Fact]
    public void MissingServiceUrlIsWrittenToTheEventLogAndRethrown()
    {
        // The event log stores TimeWritten in whole seconds, so the start is moved one second back
        // so that an entry written in the same second still matches.
        DateTime started = DateTime.Now.AddSeconds(-1);
        // These two strings turn the WCFLoggingService_URL entry into one named Unused, so the URL
        // is missing while the lambda runs.
        StandIns.WithConfig("<add key=\"WCFLoggingService_URL\"", "<add key=\"Unused\"", () =>
        {
            Exception ex = Assert.Throws<Exception>(() => Logger.Log("No service"));

            Assert.Contains("WCFLoggingService_URL is missing from your .config file", ex.Message);
            Assert.Contains("RENLETEC.Tests.dll.config", ex.Message);
            EventLog log = new EventLog("Application");
            Assert.Contains(log.Entries.Cast<EventLogEntry>(), e => e.Source == "RENLETEC.Logging.Client" && e.TimeWritten >= started && e.Message.Contains(ex.Message));
        });
    }

    /// <summary>
    /// A fake form POST to orders.aspx?id=7 that carries a password field, a session cookie and a
    /// Basic authorization header. It lets the test check that verbose web logging lists the keys
    /// but none of these values.
    /// </summary>
    private class PostRequest : SimpleWorkerRequest
    {
        private readonly byte[] _body = Encoding.ASCII.GetBytes("user=ann&password=s3cret");

        /// <summary>
        /// TextWriter.Null throws away any response output, because only the request side is
        /// inspected.
        /// </summary>
        public PostRequest() : base("/", AppDomain.CurrentDomain.BaseDirectory, "orders.aspx", "id=7", TextWriter.Null) { }

        public override string GetHttpVerbName() { return "POST"; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        /// <summary>
        /// With the whole body preloaded, HttpRequest builds Form from _body alone and never asks
        /// for more input.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            switch (index)
            {
                case HeaderContentType: return "application/x-www-form-urlencoded";
                case HeaderContentLength: return _body.Length.ToString();
                case HeaderCookie: return "ASP.NET_SessionId=abc123";
                case HeaderAuthorization: return "Basic YW5uOnMzY3JldA==";
            }
            // Every other known header reads as absent.
            return null;
        }
    }

    [Fact]
    public void VerboseWebExceptionSendsTheRequestDetailsButNoSecrets()
    {
        // HttpContext.Current is static, so the finally block below clears it again and later
        // tests do not see this request.
        HttpContext.Current = new HttpContext(new PostRequest());
        try
        {
            StandIns.WithSetting("Verbose_WebException", "true", () =>
            {
                LogPOCO entry = Received(Logger.Log("Web failure"));

                Assert.True(entry.HasWebException);
                Assert.Equal("http://127.0.0.1/orders.aspx?id=7", entry.RequestURL);
                Assert.Contains("id: 7", entry.RequestQueryString);
                Assert.Equal(Environment.MachineName, entry.MachineName);
                // The password key is listed, but the loop below shows that its value is not.
                Assert.Contains("password: ", entry.RequestFormKeys);
                Assert.Contains("Content-Type: application/x-www-form-urlencoded", entry.RequestHeaderKeys);
                Assert.Contains("REQUEST_METHOD: POST", entry.RequestServerVariableKeys);
                // Each secret is checked in all three lists, because ASP.NET also exposes the
                // Cookie and Authorization headers as server variables.
                foreach (string secret in new[] { "s3cret", "abc123", "YW5uOnMzY3JldA" })
                {
                    Assert.DoesNotContain(secret, entry.RequestFormKeys + entry.RequestHeaderKeys + entry.RequestServerVariableKeys);
                }
            });
        }
        finally
        {
            HttpContext.Current = null;
        }
    }

    [Fact]
    public void LoggerComLogsErrorsAndInformation()
    {
        LoggerCOM com = new LoggerCOM();

        // LogError and LogInformation each return the GUID of the entry they post, the same as
        // Logger.Log.
        LogPOCO error = Received(com.LogError("COM error"));
        LogPOCO information = Received(com.LogInformation("COM information"));

        Assert.Equal(LoggingType.Error, error.Type);
        Assert.Equal("COM error", error.Message);
        Assert.Equal(LoggingType.Information, information.Type);
        // For information the text is checked as the Title, and for errors as the Message, so both
        // fields are covered.
        Assert.Equal("COM information", information.Title);
    }
}
