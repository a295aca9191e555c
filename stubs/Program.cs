// Stand-ins for the servers that the two libraries talk to and that can't be had here:
// SQL Server with the ConDB_APS database (SqlServer.cs), the EAI LogService (EAILogService.cs)
// and the central logging service (CentralLoggingService.cs). All listen on loopback only, at
// the addresses and ports of Stubs.exe.config. What they receive is printed and appended to
// the file named by Received_Log.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        private static readonly object _recordLock = new object();
        private static string _receivedLog;

        /// <summary>
        /// Starts the stand-ins. With arguments, runs them as a command and exits with its code;
        /// without, serves until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            Start();
            if (args.Length == 0)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            string arguments = string.Join(" ", args.Skip(1).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            ProcessStartInfo psi = new ProcessStartInfo(args[0], arguments);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Starts all three stand-ins once per process.
        /// </summary>
        public static void Start()
        {
            lock (_recordLock)
            {
                if (_receivedLog != null)
                    return;
                SqlServer.Start(int.Parse(Setting("ConDB_APS_Port")), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting("ConDB_APS_Rows")));
                EAILogService.Start(Setting("EAILogService_Address"));
                CentralLoggingService.Start(Setting("CentralLoggingService_Prefix"));
                _receivedLog = Setting("Received_Log");
            }
        }

        /// <summary>
        /// Prints a line of what a stand-in received and appends it to the Received_Log file.
        /// </summary>
        public static void Record(string standIn, string line)
        {
            lock (_recordLock)
            {
                string text = DateTime.Now.ToString("s") + " [" + standIn + "] " + line;
                Console.WriteLine(text);
                File.AppendAllText(_receivedLog, text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Reads a setting from Stubs.exe.config, also when another program hosts the stand-ins.
        /// </summary>
        private static string Setting(string key)
        {
            return ConfigurationManager.OpenExeConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stubs.exe")).AppSettings.Settings[key].Value;
        }
    }
}
