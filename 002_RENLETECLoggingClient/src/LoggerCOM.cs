using System;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// Wrapper class to expose logging functionality to courier for public COM access
    /// </summary>
    public class LoggerCOM
    {
        public LoggerCOM()
        {
            
        }

        /// <summary>
        /// Log an error
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <returns>GUID of log event</returns>
        public string LogError(string message)
        {
            return Logger.Log(LoggingType.Error, 2, message, message, null, null, null, DateTime.MinValue, DateTime.MinValue);
        }

        /// <summary>
        /// Log a Message
        /// </summary>
        /// <param name="message">Message to be logged</param>
        /// <returns>GUID of log event</returns>
        public string LogInformation(string message)
        {
            return Logger.Log(LoggingType.Information, 2, message, message, null, null, null, DateTime.MinValue, DateTime.MinValue);
        }
    }
}
