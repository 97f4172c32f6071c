/*
 * Declares the exception hierarchy used by the backup code, rooted at BUException, which derives
 * from ApplicationException. BUFatalException starts a fatal branch with ProcessAbortedException,
 * InternalErrorException and UtilExecutionFatalException. InformationalException (which carries a
 * Guid), UtilExecutionException with its subclass ApiCliExecutionException, and SilentException
 * derive directly from BUException and stay outside that branch. Every type is marked Serializable
 * and has a protected serialization constructor. A catch for BUException placed before a catch for
 * BUFatalException also takes the fatal types.
 */
using System;
using System.Xml.Serialization;

using psabackupcommon;
using psabackupcommon.Logger;


namespace psadumpagent
{
    #region BackupUtilityExceptions

    /// <summary>
    /// The root type: a catch for it catches every exception declared here.
    /// </summary>
    [Serializable]
    public class BUException : ApplicationException
    {
        public BUException() {}
        public BUException(string message) : base(message) { }
        public BUException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Used by the formatter when deserializing. Every subclass chains to its own version of
        /// it.
        /// </summary>
        protected BUException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
    }

    /// <summary>
    /// DatabaseProviders throws this when no provider exists for a server's type.
    /// </summary>
    [Serializable]
    public class BUFatalException: BUException
    {
        public BUFatalException() {}
        public BUFatalException(string message) : base(message) { }
        public BUFatalException(string message, Exception innerException) : base(message, innerException) { }
        protected BUFatalException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InformationalException : BUException
    {
        /// <summary>
        /// Constructors that take no uuid leave this at default(Guid).
        /// </summary>
        public Guid Uuid;
        public InformationalException() { }
        public InformationalException(Guid uuid, string message) : base(message) { Uuid = uuid; }
        public InformationalException(Guid uuid, string message, Exception innerException) : base(message, innerException) { Uuid = uuid; }
        public InformationalException(string message) : base(message) { }
        public InformationalException(string message, Exception innerException) : base(message, innerException) { }
        protected InformationalException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// This non-fatal type and UtilExecutionFatalException are siblings under different bases. A
    /// catch for one does not catch the other.
    /// </summary>
    [Serializable]
    public class UtilExecutionException: BUException
    {
        public UtilExecutionException() { }
        public UtilExecutionException(string message) : base(message) { }
        public UtilExecutionException(string message, Exception innerException) : base(message, innerException) { }
        protected UtilExecutionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class ApiCliExecutionException: UtilExecutionException
    {
        /// <summary>
        /// Set only by the message-and-result constructor. The serialization constructor does not
        /// restore it.
        /// </summary>
        private ExecUtils.ExecResult m_executionResult;
        public ExecUtils.ExecResult ExecutionResult { get { return m_executionResult; } }

        public ApiCliExecutionException(string message, ExecUtils.ExecResult executionResult) : base(message)
        {
            m_executionResult = executionResult;
        }

        protected ApiCliExecutionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
  
    /// <summary>
    /// A non-fatal BUException subtype with only the standard constructors.
    /// </summary>
    [Serializable]
    public class SilentException : BUException
    {
        public SilentException() { }
        public SilentException(string message) : base(message) { }
        public SilentException(string message, Exception innerException) : base(message, innerException) { }
        protected SilentException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Derives from BUFatalException, so handlers for the fatal branch also receive it.
    /// </summary>
    [Serializable]
    public class ProcessAbortedException : BUFatalException
    {
        public ProcessAbortedException() { }
        public ProcessAbortedException(string message) : base(message) { }
        public ProcessAbortedException(string message, Exception innerException) : base(message, innerException) { }
        protected ProcessAbortedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InternalErrorException : BUFatalException
    {
        public InternalErrorException() { }
        public InternalErrorException(string message) : base(message) { }
        public InternalErrorException(string message, Exception innerException) : base(message, innerException) { }
        protected InternalErrorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class UtilExecutionFatalException : BUFatalException
    {
        public UtilExecutionFatalException() { }
        public UtilExecutionFatalException(string message) : base(message) { }
        public UtilExecutionFatalException(string message, Exception innerException) : base(message, innerException) { }
        protected UtilExecutionFatalException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    #endregion //BackupUtilityExceptions
}
