/*
 * Holds a serializable copy of one exception: its message, source, stack trace and target site as
 * plain strings, plus its depth in an inner-exception chain. InnerException points to the copy of
 * the next inner exception, so a whole chain becomes a linked list. Logger.ProcessExceptions
 * builds that list with StackLevel 0 at the outermost exception, adding one per inner level.
 */
using System;
namespace RENLETEC.Logging.Client
{
    /// <summary>
    /// POCO Class for a Log Entity Exception
    /// </summary>
    [Serializable]
    public class GeneralExceptionPOCO
    {
        /// <summary>
        /// Depth in the chain. As a byte it can hold at most 255.
        /// </summary>
        private byte _stackLevel;
        /// <summary>
        /// Null marks the innermost exception, where the chain ends.
        /// </summary>
        private GeneralExceptionPOCO _innerException;
        /// <summary>
        /// The string fields start as empty strings, but the setters accept null, and Logger may
        /// store a null Source or StackTrace here.
        /// </summary>
        private string _message = "";
        private string _source = "";
        private string _stackTrace = "";
        private string _targetSite = "";
        
        public string Message
        {
            get {return this._message;}
            set {this._message = value;}
        }

        public string Source
        {
            get {return this._source;}
            set {this._source = value;}
        }

        public string StackTrace
        {
            get {return this._stackTrace;}
            set {this._stackTrace = value;}
        }

        public string TargetSite
        {
            get {return this._targetSite;}
            set {this._targetSite = value;}
        }

        /// <summary>
        /// Level of the exception in the stack
        /// </summary>
        public byte StackLevel
        {
            get { return _stackLevel; }
            set { _stackLevel = value; }
        }

        /// <summary>
        /// Self referential inner exception
        /// </summary>
        public GeneralExceptionPOCO InnerException
        {
            get { return _innerException; }
            set { _innerException = value; }
        }
    }
}
