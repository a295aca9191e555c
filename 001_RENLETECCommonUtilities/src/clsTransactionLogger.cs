using System;
using System.Data;
using RENLETEC.Core.DataObjects;
using System.Data.SqlClient;
using RENLETEC.CommonUtilities.EAI.LogService;

namespace RENLETEC.CommonUtilities
{
    public class clsTransactionLogger
    {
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
        /// Constructing this field runs clsLog4Net's database configuration lookup, so creating a
        /// transaction logger needs the ConDB_APS database to be reachable.
        /// </summary>
        clsLog4Net log = new clsLog4Net();
        
        public clsTransactionLogger()
        {
            // This path and prefix are set on the transaction logger only. Only the logger name is
            // pushed into the inner clsLog4Net, which keeps the path and prefix it got from
            // configuration.
            Log_File_Path = @"C:\EAI\Logs\New\";
            Log_Mode = "INFO";                          //set info to default value

            log.logger = "EAI.LogService.clsTransactionLogger";
            Log_File_Prefix = "EAI_LogService.clsTransactionLogger_";
        }

        /// <summary>
        /// To Log the EAI Transaction Request.
        /// </summary>
        /// <param name="ParentRequestID">Parent Transaction Log ID. 0 if Root. All requests and responses in EAI are rooted by this ParentRequestID</param>
        /// <param name="TransactionType">Request, Response, Error, Pass-Through, Web Channels etc.</param>
        /// <param name="Sender">Name of the Sub System in EAI that processes this Transaction.</param>
        /// <param name="EAIObjectTypeID">Ignored as of the Date of Implementation.</param>
        /// <param name="EAIObjectID">Ignored as of the Date of Implementation.</param>
        /// <param name="request">XML Request stream</param>
        /// <returns>positive integer - Successful execution. Refers to EAI Database(ETL,Log) - EAI_Transaction_Log.EAI_Transaction_Log_ID</returns>
        public long LogRequest (long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request)
        {
            // Passing DateTime.MinValue for both times, and null for the response, keeps those
            // parameters off the procedure call, so the database defaults apply.
            return logRequestToDB(ParentRequestID, TransactionType, Sender, EAIObjectTypeID, EAIObjectID, request, null, DateTime.MinValue, DateTime.MinValue);
        }


        /// <summary>
        /// For other automated processes that dont need to differentiate request with response or cant log both in one method.
        /// </summary>
        /// <param name="ParentRequestID">Parent Transaction Log ID. 0 if Root. All requests and responses in EAI are rooted by this ParentRequestID</param>
        /// <param name="TransactionType">Request, Response, Error, Pass-Through, Web Channels etc.</param>
        /// <param name="Sender">Name of the Sub System in EAI that processes this Transaction.</param>
        /// <param name="EAIObjectTypeID">Ignored as of the Date of Implementation.</param>
        /// <param name="EAIObjectID">Ignored as of the Date of Implementation.</param>
        /// <param name="request">XML Request stream</param>
        /// <param name="response">XML Response stream</param>
        /// <returns>positive integer - Successful execution. Refers to EAI Database(ETL,Log) - EAI_Transaction_Log.EAI_Transaction_Log_ID</returns>
        public long LogRequest(long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request, string response)
        {
            return logRequestToDB(ParentRequestID, TransactionType, Sender, EAIObjectTypeID, EAIObjectID, request, response, DateTime.MinValue, DateTime.MinValue);
        }


        /// <summary>
        /// (Special for Message Bridge) To Log the EAI Transaction Request. Invoke LogResponse for Response - to return > 0 value for EAI_Transaction_Log.EAI_Transaction_Log_ID
        /// </summary>
        /// <param name="ParentRequestID">Parent Transaction Log ID. 0 if Root. All requests and responses in EAI are rooted by this ParentRequestID</param>
        /// <param name="TransactionType">Request, Response, Error, Pass-Through, Web Channels etc.</param>
        /// <param name="Sender">Name of the Sub System in EAI that processes this Transaction.</param>
        /// <param name="EAIObjectTypeID">Ignored as of the Date of Implementation.</param>
        /// <param name="EAIObjectID">Ignored as of the Date of Implementation.</param>
        /// <param name="request">XML Request stream</param>
        /// <param name="response">XML Response stream</param>
        /// <param name="RequestDateTime">The Datetime when the request was Received. Not passed to the database if DateTime.MinValue is passed.</param>
        /// <param name="ResponseDateTime">The Datetime of the response. Not passed to the database if DateTime.MinValue is passed.</param>
        /// <returns>positive integer - Successful execution. Refers to EAI Database(ETL,Log) - EAI_Transaction_Log.EAI_Transaction_Log_ID</returns>
        public long LogRequest(long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request, string response, DateTime RequestDateTime, DateTime ResponseDateTime)
        {
            return logRequestToDB(ParentRequestID, TransactionType, Sender, EAIObjectTypeID, EAIObjectID, request, response, RequestDateTime, ResponseDateTime);
        }

        /// <summary>
        /// (Special for Message Bridge) Logs the response for the transaction log record with the given ID.
        /// </summary>
        /// <param name="TransactionLogID">Value returned by the LogRequest Method</param>
        /// <param name="response">XML Response Stream</param>
        public void LogResponse(long TransactionLogID, string response)
        {
            logResponseToDB(TransactionLogID, response);
        }


        /// <summary>
        /// (Special for Message Bridge) To Log the EAI Transaction Request. 
        /// </summary>
        /// <param name="ParentRequestID">Parent Transaction Log ID. 0 if Root. All requests and responses in EAI are rooted by this ParentRequestID</param>
        /// <param name="TransactionType">Request, Response, Error, Pass-Through, Web Channels etc.</param>
        /// <param name="Sender">Name of the Sub System in EAI that processes this Transaction.</param>
        /// <param name="EAIObjectTypeID">Ignored as of the Date of Implementation.</param>
        /// <param name="EAIObjectID">Ignored as of the Date of Implementation.</param>
        /// <param name="request">XML Request stream</param>
        /// <param name="response">XML Response stream</param>
        public long LogRequestResponse (long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request, DateTime requestdatetime, string response)
        {
            return logRequestResponseToDB(ParentRequestID, TransactionType, Sender, EAIObjectTypeID, EAIObjectID, request, requestdatetime, response);
        }

        /// <summary>
        /// (Special for Message Bridge) Returns a DataSet of the transaction log records for the given ID, or null if there are none.
        /// </summary>
        /// <param name="TransactionLogID">Value returned by the LogRequest Method</param>
        /// <returns></returns>
        public DataSet GetTransactionLog(long TransactionLogID)
        {
            return GetTransactionLogFromDB(TransactionLogID);
        }

        

        /// <summary>
        /// Optional inputs are sent only when they carry a value. An empty or null response and
        /// DateTime.MinValue timestamps are omitted entirely rather than sent as empty strings or
        /// 0001-01-01.
        /// </summary>
        private long logRequestToDB (long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request, string response, DateTime RequestDateTime, DateTime ResponseDateTime)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "EAI_logTransactionRequest";
                cmd.Parameters.AddWithValue("@EAI_Transaction_Log_Parent_ID", ParentRequestID);
                cmd.Parameters.AddWithValue("@EAI_Transaction_Type", TransactionType);
                cmd.Parameters.AddWithValue("@Sender", Sender);
                cmd.Parameters.AddWithValue("@EAI_Object_Type_ID", EAIObjectTypeID);
                cmd.Parameters.AddWithValue("@EAI_Object_ID", EAIObjectID);
                cmd.Parameters.AddWithValue("@request", request);
                if (!string.IsNullOrEmpty(response))
                    cmd.Parameters.AddWithValue("@response", response);
                if (!RequestDateTime.Equals(DateTime.MinValue))
                    cmd.Parameters.AddWithValue("@request_Datetime", RequestDateTime);
                if (!ResponseDateTime.Equals(DateTime.MinValue))
                    cmd.Parameters.AddWithValue("@response_Datetime", ResponseDateTime);


                using (DBProvider obj = new DBProvider("ConDB_APS"))
                {
                    cmd.Connection = obj.Connection;
                    // The procedure must return the new log ID as its first scalar. A null or
                    // non-numeric result throws here instead of returning 0.
                    return long.Parse(obj.GetSingleValue(cmd).ToString());
                }
            }
        }
        private void logResponseToDB (long RequestID, string response)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "EAI_logTransactionResponse";
                cmd.Parameters.AddWithValue("@EAI_Transaction_Log_ID", RequestID);
                // A null response is passed through as it is, not omitted as it is in
                // logRequestToDB.
                cmd.Parameters.AddWithValue("@response", response);


                using (DBProvider obj = new DBProvider("ConDB_APS"))
                {
                    cmd.Connection = obj.Connection;
                    obj.ExecuteSQL(cmd);
                }
            }
        }
        /// <summary>
        /// Unlike logRequestToDB, every parameter here is always sent, including requestdatetime
        /// even when it is DateTime.MinValue. SqlClient rejects that value for a datetime column.
        /// </summary>
        private long logRequestResponseToDB(long ParentRequestID, string TransactionType, string Sender, int EAIObjectTypeID, string EAIObjectID, string request, DateTime requestdatetime, string response)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "EAI_logTransactionRequestResponse";
                cmd.Parameters.AddWithValue("@EAI_Transaction_Log_Parent_ID", ParentRequestID);
                cmd.Parameters.AddWithValue("@EAI_Transaction_Type", TransactionType);
                cmd.Parameters.AddWithValue("@Sender", Sender);
                cmd.Parameters.AddWithValue("@EAI_Object_Type_ID", EAIObjectTypeID);
                cmd.Parameters.AddWithValue("@EAI_Object_ID", EAIObjectID);
                cmd.Parameters.AddWithValue("@request", request);
                cmd.Parameters.AddWithValue("@requestdatetime", requestdatetime);
                cmd.Parameters.AddWithValue("@response", response);


                using (DBProvider obj = new DBProvider("ConDB_APS"))
                {
                    cmd.Connection = obj.Connection;
                    return long.Parse(obj.GetSingleValue(cmd).ToString());
                }
            }
        }
        private DataSet GetTransactionLogFromDB(long TransactionLogID)
        {
            DataSet ds;

            using (SqlCommand cmd = new SqlCommand())
            {

                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "EAI_GetTransactionLog";
                cmd.Parameters.AddWithValue("@EAI_Transaction_Log_ID", TransactionLogID);

                using (DBProvider obj = new DBProvider("ConDB_APS"))
                {
                    cmd.Connection = obj.Connection;
                    ds = obj.GetDataSetWithSP(cmd);
                }
            }

            // An ID with no rows gives null rather than an empty DataSet, so callers must check
            // for null before using Tables.
            if (ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }
            return ds;
        }
    }
}
