/*
 * Sends log messages, filtered by level, to one of several outputs: a one-way WCF log service, the
 * logging client library's Logger, or a daily text file. Each instance loads a name/value settings
 * dictionary from the database while it is being built, and the constructor reads the log folder
 * from it. The public Log methods check Log_Mode and pass to the six-argument LogIntoDb, which
 * picks an output from the LogToEBizDb_IsEnabled app setting. When the service call fails, the
 * message falls back to the text file. The static helpers skip the instance state and call Logger
 * directly, returning its result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;
using RENLETEC.Core.DataObjects;
using RENLETEC.CommonUtilities.EAI.LogService;
using System.Diagnostics;
using System.ServiceModel;
using RENLETEC.Logging.Client;

namespace RENLETEC.CommonUtilities
{
    public class clsLog4Net
    {
        /// <summary>
        /// Folder for the fallback log files, taken from the database setting named Log_File_Path.
        /// </summary>
        public String Log_File_Path;
        private String _Log_Mode;
        public String Log_Mode
        {
            get { return _Log_Mode; }
            set { _Log_Mode = value; }
        }
        private String _logger;

        public String logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        private String _Log_File_Prefix;

        public String Log_File_Prefix
        {
            get { return _Log_File_Prefix; }
            set { _Log_File_Prefix = value; }
        }
        
        
        /// <summary>
        /// Field initializers run before the constructor body, so this query runs for every new
        /// instance, and any database error escapes the constructor.
        /// </summary>
        Dictionary<string, string> config = GetConfiguration("RENLETEC", "EAI.LogService");

        public clsLog4Net()
        {
            // The indexer throws KeyNotFoundException when no row named Log_File_Path came back.
            Log_File_Path = config["Log_File_Path"];
            Log_Mode = "INFO";                          //set info to default value
            logger = "EAI.LogService";
            Log_File_Prefix = "EAI_LogService_";  
        }

        /// <summary>
        /// Runs the stored procedure for the given sender and process type and maps each row of the
        /// first result table from Process_Name to Process_Value.
        /// </summary>
        public static Dictionary<string, string> GetConfiguration(string sender, string processtype)
        {
            DataSet ds = new DataSet();
            Dictionary<string, string> dc = new Dictionary<string, string>();

            using (SqlCommand cmd = new SqlCommand())
            {

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "usp_EAI_Select_RunRecords_For_QProcessing";
                cmd.Parameters.AddWithValue("@sender", sender);
                cmd.Parameters.AddWithValue("@Process_Type", processtype);

                using (DBProvider obj = new DBProvider("ConDB_APS"))
                {
                    cmd.Connection = obj.Connection;
                    ds = obj.GetDataSetWithSP(cmd);
                }

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Dictionary.Add throws ArgumentException if two rows share a Process_Name,
                    // and a DBNull value becomes an empty string.
                    dc.Add(dr["Process_Name"].ToString(), dr["Process_Value"].ToString());
                }
            }

            return dc;
        }

        //Logging ...
        public void LogDebug(String Message)
        {
            String mode = this.Log_Mode;
            // Debug output is written only when Log_Mode is DEBUG, in any letter case; a null
            // Log_Mode throws NullReferenceException.
            if (mode.ToUpper().Equals("DEBUG"))
            {
                // Overloads without a caller argument pass this machine's host name in the
                // CallerIP slot.
                LogIntoDb(Message, "DEBUG", DateTime.Now, this.logger, this.Log_File_Prefix, System.Net.Dns.GetHostName());
            }
        }
        public void LogDebug(String Message, DateTime CreateDate, string CallerIP)
        {
            string mode = this.Log_Mode;
            if (mode.ToUpper().Equals("DEBUG"))
            {
                LogIntoDb(Message, "DEBUG", CreateDate, this.logger, this.Log_File_Prefix, CallerIP);
            }
        }
        public void LogInfo(String Message)
        {
            String mode = this.Log_Mode;
            // INFO and DEBUG both let info messages through; any other mode, for example "WARN",
            // suppresses them.
            if (mode.ToUpper().Equals("INFO") || mode.ToUpper().Equals("DEBUG"))
            {
                LogIntoDb(Message, "INFO", DateTime.Now, this.logger, this.Log_File_Prefix, System.Net.Dns.GetHostName());
            }
        }
        public void LogInfo(String Message, DateTime CreateDate, string CallerIP)
        {
            string mode = this.Log_Mode;
            if (mode.ToUpper().Equals("INFO") || mode.ToUpper().Equals("DEBUG"))
            {
                LogIntoDb(Message, "INFO", CreateDate, this.logger, this.Log_File_Prefix, CallerIP);
            }
        }
        /// <summary>
        /// Errors skip the Log_Mode check and are always passed on.
        /// </summary>
        public void LogError(String Message)
        {
            LogIntoDb(Message, "ERROR", DateTime.Now, this.logger, this.Log_File_Prefix, System.Net.Dns.GetHostName());
        }
        public void LogError(String Message, DateTime CreateDate, string CallerIP)
        {
            LogIntoDb(Message, "ERROR", CreateDate, this.logger, this.Log_File_Prefix, CallerIP);
        }
        private void LogIntoDb(String Message, String mode)
        {
            //log into db
            string oConnectionString = ConfigurationManager.ConnectionStrings["ConDB_APS"].ConnectionString;
            Message.Replace("'", "''");
            
            // Runs as command text, so the procedure name is followed by its named parameters.
            var sqlQuery = @"usp_EAI_Logger @logger, @mode, @message";
            SqlConnection sqlCon = null;
            SqlCommand command = null;
            try
            {
                sqlCon = new SqlConnection(oConnectionString);
                sqlCon.Open();
                // SQL Command  
                command = new SqlCommand(sqlQuery, sqlCon);
                // A null logger or mode is sent as an empty string.
                command.Parameters.AddWithValue("@logger", this.logger ?? string.Empty);
                command.Parameters.AddWithValue("@mode", mode ?? string.Empty);
                command.Parameters.AddWithValue("@message", Message);
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {   
                // cleanup code
                if (sqlCon != null)
                {
                    sqlCon.Dispose();
                    sqlCon = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
                // After any failure to open or execute, the message goes to today's file instead.
                LogToFile(Message, mode);
            }
            finally
            {
            }
        }
        /// <summary>
        /// If the setting is missing or false, the message goes to the logging client; if it is
        /// true, it goes to the WCF service. Any value that is not a boolean string makes
        /// Convert.ToBoolean throw FormatException.
        /// </summary>
        private void LogIntoDb(String Message, String mode, DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP)
        {
            
                string LogToEBizDb_IsEnabled = ConfigurationManager.AppSettings["LogToEBizDb_IsEnabled"];
                if (LogToEBizDb_IsEnabled != null)
                {
                    if (Convert.ToBoolean(LogToEBizDb_IsEnabled))
                    {
                        // A 3999-character message still goes to the service; at 4000 or more,
                        // only a short notice goes to the service and the full text is written to
                        // the file.
                        if (Message.Length > 3999)
                        {
                            TrackByLogService("Message String is larger than 4000 characters. Logging to File. " , mode, CreateDate, LoggerName, LogfilePrefix, CallerIP);
                            // The two-argument overload names the file after this.Log_File_Prefix,
                            // not the LogfilePrefix argument.
                            LogToFile(Message, mode);
                        }
                        else
                        {
                            TrackByLogService(Message, mode, CreateDate, LoggerName, LogfilePrefix, CallerIP);
                        }
                    }
                    else
                    {
                        LogToRENLETECLoggingSvc(Message, mode, LoggerName, CallerIP);                        
                    }
                }
                else
                {
                    LogToRENLETECLoggingSvc(Message, mode, LoggerName, CallerIP);                    
                }
        }
        private void LogToFile(String Message, String mode)
        {
            // Log to File.
            TextWriter twtr = null;
            try
            {

                // The name is the prefix, an underscore, then a four-digit year and two-digit
                // month and day. The default prefix already ends in an underscore, so the name has
                // two in a row.
                string LogfileName = this.Log_File_Prefix + "_" + System.DateTime.Now.Year.ToString("0000") + System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00");
                // Replaces slashes and colons in the prefix with hyphens so they are not read as
                // path separators or a drive marker.
                LogfileName = LogfileName.Replace("/", "-");
                LogfileName = LogfileName.Replace(":", "-");
                string LogPath = this.Log_File_Path;
                // Adds a trailing backslash if the path lacks one. An empty path makes Substring
                // throw, and the catch below drops the message.
                if (!LogPath.Substring(LogPath.Length - 1).Equals("\\"))
                {
                    LogPath += "\\";
                }
                string fileloc = LogPath + LogfileName + ".log";
                // DateTime.Now is turned into text with the current culture's format.
                string logString = DateTime.Now + " - [" + mode + "] - " + Message;
                // File.AppendText creates the file if it does not exist; the writer is closed
                // after each single line.
                twtr = TextWriter.Synchronized(File.AppendText( fileloc));
                twtr.WriteLine(logString);
                twtr.Flush();
                twtr.Close();
            }
            catch (Exception )
            {
            }
            finally
            {
                if (twtr != null)
                {
                    twtr = null;
                }
            }
        }
        
        /// <summary>
        /// Same as the two-argument version, but the file is named from the given prefix and each
        /// line also holds the caller value and the supplied create date.
        /// </summary>
        private void LogToFile(String Message, String mode, DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP)
        {
            // Log to File.
            TextWriter twtr = null;
            try
            {
                
                    string LogfileName = LogfilePrefix + "_" + System.DateTime.Now.Year.ToString("0000") + System.DateTime.Now.Month.ToString("00") + System.DateTime.Now.Day.ToString("00");
                    LogfileName = LogfileName.Replace("/", "-");
                    LogfileName = LogfileName.Replace(":", "-");
                    string LogPath = this.Log_File_Path;
                    if (!LogPath.Substring(LogPath.Length - 1).Equals("\\"))
                    {
                        LogPath += "\\";
                    }
                    string fileloc = LogPath + LogfileName + ".log";
                    // Line layout: write time - [mode] - [caller] - [create date] - message.
                    string logString = DateTime.Now + " - [" + mode + "] - [" + CallerIP + "] - [" + CreateDate + "] - " + Message;
                    twtr = TextWriter.Synchronized(File.AppendText(fileloc));
                    twtr.WriteLine(logString);
                    twtr.Flush();
                    twtr.Close();
                
            }
            catch (Exception )
            {
            }
            finally
            {
                if (twtr != null)
                {
                    twtr = null;
                }
            }
        }

        //Log Into Web Service

        private void TrackByLogService(string Message, string mode, DateTime CreateDate, string LoggerName, string LogfilePrefix, string CallerIP)
        {
            // A null or empty message is dropped without reaching any output.
            if (!string.IsNullOrEmpty(Message))
            {
                try
                {
                    // A new client is created and disposed for each message. Because the operation
                    // is one-way, the call does not wait for a reply.
                    using (var log = new LogServiceClient())
                    {
                        log.LogRequest(Message, mode, CreateDate, LoggerName, LogfilePrefix, CallerIP);
                    }
                }
                catch (Exception ex)
                {
                    // On failure, the exception details go to a file with the EAI_LogService_
                    // prefix, then the original message goes to a file with its own prefix, both
                    // in Log_File_Path.
                    LogToFile(ex.Message + ". Stack Trace: " + ex.StackTrace, "ERROR", CreateDate, "EAI_LogService", "EAI_LogService_", CallerIP);                    
                    LogToFile(Message,mode,CreateDate,LoggerName,LogfilePrefix,CallerIP); 
                }
            }
        }

        //Log Into LogHub service

        private void LogToRENLETECLoggingSvc(string message, string mode, string logTitle, string callerIP)
        {
            // Maps the mode to a type and event id: INFO gives Information/3, DEBUG gives
            // Information/2, and anything else gives Error/4. The comparison is case-sensitive,
            // and callers pass uppercase.
            LoggingType loggingtype = LoggingType.Error;
            short eventId = 4;
            if (mode == "INFO")
            {
                loggingtype = LoggingType.Information;
                eventId = 3;
            }
            else if (mode == "DEBUG")
            {
                loggingtype = LoggingType.Information;
                eventId = 2;
            }

            // The logger name is passed as the title, with DateTime.MinValue in both date slots.
            Logger.Log(loggingtype, eventId, logTitle, message, "", null, callerIP, DateTime.MinValue, DateTime.MinValue);
        }
        public static string LogErrorToRENLETECLoggingSvc(Exception ex, string logTitle)
        {
            // Sends the exception's own message as the text, the exception itself, and this
            // machine's host name, and returns Logger.Log's result.
            return Logger.Log(LoggingType.Error, 4, logTitle, ex.Message, "", ex, System.Net.Dns.GetHostName(), DateTime.MinValue, DateTime.MinValue);
        }
        public static string LogErrorToRENLETECLoggingSvc(Exception ex, string logTitle, string customMessage)
        {
            // Same as above, but the given custom message replaces the exception's message as the
            // text.
            return Logger.Log(LoggingType.Error, 4, logTitle, customMessage, "", ex, System.Net.Dns.GetHostName(), DateTime.MinValue, DateTime.MinValue);
        }
        public static string LogInfoToRENLETECLoggingSvc(string logTitle, string messageInfo)
        {
            // Logs an Information entry with event id 3 and no exception.
            return Logger.Log(LoggingType.Information, 3, logTitle, messageInfo, "", null, System.Net.Dns.GetHostName(), DateTime.MinValue, DateTime.MinValue);
        }
    }
}
