using System;
using System.IO;
using System.Linq;
using RENLETEC.CommonUtilities;
using RENLETEC.Logging.Client;
using Stubs;
using Xunit;

public class clsLog4NetTests
{
    private readonly clsLog4Net _log;

    public clsLog4NetTests()
    {
        StandIns.Start();
        _log = new clsLog4Net();
    }

    /// <summary>
    /// SingleOrDefault returns null when nothing matches and throws on two matches, which is why
    /// each test uses its own message text; unlike EAI, this lookup does not wait.
    /// </summary>
    private static LogPOCO Central(string message)
    {
        lock (CentralLoggingService.Received)
        {
            return CentralLoggingService.Received.SingleOrDefault(e => e.Message == message);
        }
    }

    /// <summary>
    /// The EAI service gets one-way calls, so this polls through WaitFor for up to five seconds and
    /// fails the test if nothing arrives; element 0 of each request is the message.
    /// </summary>
    private static object[] EAI(string message)
    {
        object[] request = null;
        StandIns.WaitFor(() =>
        {
            lock (EAILogService.Received)
            {
                request = EAILogService.Received.SingleOrDefault(r => (string)r[0] == message);
            }
            return request != null;
        });
        return request;
    }

    private static string DailyFile()
    {
        // The file name ends in today's date as yyyyMMdd, so it names the file written during this
        // test run.
        return File.ReadAllText(Path.Combine("logs", "EAI_LogService__" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
    }

    [Fact]
    public void LogModeFiltersByLevel()
    {
        // Expected outcome: DEBUG lets all three levels through, INFO drops debug, and ERROR keeps
        // only error.
        foreach (string mode in new[] { "DEBUG", "INFO", "ERROR" })
        {
            _log.Log_Mode = mode;
            _log.LogDebug("debug under " + mode);
            _log.LogInfo("info under " + mode);
            _log.LogError("error under " + mode);
        }

        Assert.NotNull(Central("debug under DEBUG"));
        Assert.NotNull(Central("info under DEBUG"));
        Assert.Null(Central("debug under INFO"));
        Assert.NotNull(Central("info under INFO"));
        Assert.Null(Central("debug under ERROR"));
        Assert.Null(Central("info under ERROR"));
        Assert.NotNull(Central("error under ERROR"));
    }

    [Fact]
    public void MessagesReachTheCentralLoggingService()
    {
        // A lower-case mode is used here, and debug messages are still expected to arrive.
        _log.Log_Mode = "debug";
        _log.LogDebug("central debug", DateTime.Now, "caller-host");
        _log.LogInfo("central info", DateTime.Now, "caller-host");
        _log.LogError("central error", DateTime.Now, "caller-host");

        // Debug is delivered as Information with EventID 2, info gets 3, and error is Error with
        // 4.
        Assert.Equal(LoggingType.Information, Central("central debug").Type);
        Assert.Equal(2, Central("central debug").EventID);
        Assert.Equal(3, Central("central info").EventID);
        Assert.Equal(LoggingType.Error, Central("central error").Type);
        Assert.Equal(4, Central("central error").EventID);
        Assert.Equal("EAI.LogService", Central("central info").Title);
        Assert.Equal("caller-host", Central("central info").ClientIpAddress);
    }

    [Fact]
    public void MessagesReachTheEAILogService()
    {
        DateTime created = new DateTime(2026, 6, 1, 12, 0, 0);
        _log.logger = "EAI.Orders";
        _log.Log_File_Prefix = "EAI_Orders_";

        StandIns.WithSetting("LogToEBizDb_IsEnabled", "true", () => _log.LogInfo("to the log service", created, "caller-host"));

        // Request order: message, level, creation time, logger, file prefix, caller.
        Assert.Equal(new object[] { "to the log service", "INFO", created, "EAI.Orders", "EAI_Orders_", "caller-host" }, EAI("to the log service"));
        Assert.Null(Central("to the log service"));
    }

    [Fact]
    public void LongMessagesGoToTheDailyFile()
    {
        // The GUID makes this text unique in the shared daily file; the padding pushes it past
        // 4000 characters.
        string message = "long-" + Guid.NewGuid() + new string('x', 4000);

        StandIns.WithSetting("LogToEBizDb_IsEnabled", "true", () => _log.LogError(message));

        Assert.Equal("ERROR", EAI("Message String is larger than 4000 characters. Logging to File. ")[1]);
        Assert.Contains("[ERROR] - " + message, DailyFile());
    }

    [Fact]
    public void LogServiceDownWritesTheFailureAndTheMessageToFile()
    {
        string caller = "caller-" + Guid.NewGuid();

        // Port 1 replaces the service address, so the call fails; both the failure with its stack
        // trace and the original message are written to file, tagged with the unique caller.
        StandIns.WithSetting("LogToEBizDb_IsEnabled", "true", () =>
            StandIns.WithConfig("127.0.0.1:18732", "127.0.0.1:1", () => _log.LogInfo("unsent", DateTime.Now, caller)));

        string file = DailyFile();
        Assert.Contains("[ERROR] - [" + caller + "] - ", file);
        Assert.Contains("Stack Trace:", file);
        Assert.Contains("[INFO] - [" + caller + "] - ", file);
        Assert.Null(Central("unsent"));
    }

    [Fact]
    public void StaticHelpersReturnTheGuidThatWasPosted()
    {
        Exception ex = new InvalidOperationException("Static failure");

        string error = clsLog4Net.LogErrorToRENLETECLoggingSvc(ex, "Static title");
        string custom = clsLog4Net.LogErrorToRENLETECLoggingSvc(ex, "Static title", "Custom message");
        string info = clsLog4Net.LogInfoToRENLETECLoggingSvc("Static title", "Static information");

        // Each static helper returns the LocatorGUID it posted; with no custom message, the
        // exception's message is logged, and the client address is the machine name.
        Assert.Equal(error, Central("Static failure").LocatorGUID);
        Assert.Equal(custom, Central("Custom message").LocatorGUID);
        Assert.Equal(info, Central("Static information").LocatorGUID);
        Assert.Equal(LoggingType.Error, Central("Custom message").Type);
        Assert.Equal(Environment.MachineName, Central("Static information").ClientIpAddress);
    }
}
