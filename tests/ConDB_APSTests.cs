using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using RENLETEC.CommonUtilities;
using Xunit;

public class ConDB_APSTests
{
    private readonly clsTransactionLogger _transactions;

    public ConDB_APSTests()
    {
        StandIns.Start();
        _transactions = new clsTransactionLogger();
    }

    /// <summary>
    /// Only for IDs that exist: for an unknown ID GetTransactionLog gives null, as the last test
    /// below checks, and this line would then throw.
    /// </summary>
    private DataRow Record(long id)
    {
        return _transactions.GetTransactionLog(id).Tables[0].Rows[0];
    }

    [Fact]
    public void NewLog4NetLoadsItsConfiguration()
    {
        clsLog4Net log = new clsLog4Net();

        // The expected value is a row of the configuration data that the database serves, so this
        // test follows those rows.
        Assert.Equal("logs", log.Log_File_Path);
    }

    [Fact]
    public void GetConfigurationSelectsBySenderAndProcessType()
    {
        Dictionary<string, string> rows = clsLog4Net.GetConfiguration("RENLETEC", "EAI.MessageBridge");

        Assert.Equal("Log_File_Path", Assert.Single(rows).Key);
        // Both keys must match, so an unknown sender gives an empty dictionary rather than an
        // error.
        Assert.Empty(clsLog4Net.GetConfiguration("OTHER", "EAI.LogService"));
    }

    [Fact]
    public void LogRequestOverloadsEachAddARecord()
    {
        DateTime requested = new DateTime(2026, 5, 1, 9, 30, 0);

        long first = _transactions.LogRequest(0, "Request", "Orders", 1, "PO-1", "<order/>");
        long second = _transactions.LogRequest(first, "Pass-Through", "Orders", 1, "PO-1", "<order/>", "<ack/>");
        long third = _transactions.LogRequest(first, "Response", "Orders", 1, "PO-1", "<order/>", "<done/>", requested, requested.AddMinutes(1));

        // Each insert gets a larger ID than the one before, so the three calls must come out in
        // strictly rising order.
        Assert.True(first > 0);
        Assert.True(second > first);
        Assert.True(third > second);
        Assert.Equal(DBNull.Value, Record(first)["Response"]);
        // No request time was passed, yet the record still gets one.
        Assert.NotEqual(DBNull.Value, Record(first)["Request_Datetime"]);
        Assert.Equal("<ack/>", Record(second)["Response"]);
        Assert.Equal(requested, Record(third)["Request_Datetime"]);
        Assert.Equal(requested.AddMinutes(1), Record(third)["Response_Datetime"]);
    }

    [Fact]
    public void LogResponseStoresTheResponse()
    {
        // A 5000-character request is longer than an nvarchar(4000) value can hold, so the length
        // check below shows that the whole text comes back.
        long id = _transactions.LogRequest(0, "Request", "Bridge", 2, "MB-7", new string('r', 5000));

        _transactions.LogResponse(id, "<reply/>");

        Assert.Equal("<reply/>", Record(id)["Response"]);
        Assert.Equal(5000, ((string)Record(id)["Request"]).Length);
        Assert.NotEqual(DBNull.Value, Record(id)["Response_Datetime"]);
    }

    [Fact]
    public void LogRequestResponseStoresBoth()
    {
        DateTime requested = new DateTime(2026, 5, 2, 14, 0, 0);

        long id = _transactions.LogRequestResponse(0, "Web Channels", "Portal", 3, "WC-9", "<q/>", requested, "<a/>");

        Assert.Equal("<q/>", Record(id)["Request"]);
        Assert.Equal("<a/>", Record(id)["Response"]);
        Assert.Equal(requested, Record(id)["Request_Datetime"]);
    }

    [Fact]
    public void GetTransactionLogReturnsTheRecordOrNull()
    {
        long id = _transactions.LogRequest(41, "Error", "Invoices", 4, "INV-3", "<invoice/>", "<fault/>");

        DataRow record = Record(id);

        Assert.Equal(id, record["EAI_Transaction_Log_ID"]);
        Assert.Equal(41L, record["EAI_Transaction_Log_Parent_ID"]);
        Assert.Equal("Error", record["EAI_Transaction_Type"]);
        Assert.Equal("Invoices", record["Sender"]);
        Assert.Equal("<invoice/>", record["Request"]);
        Assert.Equal("<fault/>", record["Response"]);
        // long.MaxValue is never given out as an ID, so this looks up a record that does not
        // exist.
        Assert.Null(_transactions.GetTransactionLog(long.MaxValue));
    }

    [Fact]
    public void UnreachableDatabaseFailsNewLog4Net()
    {
        // Port 1 on loopback stands for a database that cannot be reached, and the test expects
        // the clsLog4Net constructor to throw.
        StandIns.WithConfig("127.0.0.1,18733", "127.0.0.1,1", () =>
        {
            Assert.ThrowsAny<Exception>(() => new clsLog4Net());
        });
    }

    [Fact]
    public void LogRequestResponseRejectsMinValue()
    {
        // DateTime.MinValue lies before the earliest value a SQL datetime can hold, so SqlClient
        // rejects the parameter with SqlTypeException.
        Assert.Throws<SqlTypeException>(() => _transactions.LogRequestResponse(0, "Request", "Portal", 3, "WC-9", "<q/>", DateTime.MinValue, "<a/>"));
    }
}
