// Example caller of RENLETEC.CommonUtilities and RENLETEC.Logging.Client: logs a message through
// clsLog4Net and Logger, records a transaction request and its response through
// clsTransactionLogger, reads the record back and prints what it got.
using System;
using System.Data;
using RENLETEC.CommonUtilities;
using RENLETEC.Logging.Client;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe MESSAGE REQUEST");
                return 1;
            }
            string message = args[0];
            string request = args[1];

            clsLog4Net log = new clsLog4Net();
            log.LogInfo(message);
            Console.WriteLine("clsLog4Net.LogInfo called with: " + message);
            Console.WriteLine("Logger.Log GUID: " + Logger.Log(message));

            clsTransactionLogger transactions = new clsTransactionLogger();
            long id = transactions.LogRequest(0, "Request", "Example", 0, null, request);
            Console.WriteLine("Transaction ID: " + id);
            transactions.LogResponse(id, "OK");

            DataTable record = transactions.GetTransactionLog(id).Tables[0];
            foreach (DataColumn column in record.Columns)
            {
                Console.WriteLine(column.ColumnName + ": " + record.Rows[0][column]);
            }
            return 0;
        }
    }
}
