using System;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// Set of Log Types/Severity
    /// </summary>
    [Serializable]
    public enum LoggingType
    {
        /// <summary>
        /// Event is an Error
        /// </summary>
        Error = 1,
        /// <summary>
        /// Event is informational
        /// </summary>
        Information = 2,
        /// <summary>
        /// Event is for Instrumentation purposes
        /// </summary>
        Instrumentation = 3
    }
}
