/*
 * Adds verbose-level filtering to the common library's file log writer. CustomFileLogWriter is a
 * subclass with no behaviour of its own.
 */
using System;

using psabackupcommon.Logger;

namespace psadumpagent
{
    public class FileLogWriter : psabackupcommon.Logger.FileLogWriter
    {
        int m_verboseLevel;

        public FileLogWriter(string name, string fileName, int verboseLevel)
            : base(name, fileName)
        {
            m_verboseLevel = verboseLevel;
        }

        /// <summary>
        /// Uses the same thresholds as the console writer: for example, verbose level 2 writes
        /// ERROR and WARN only. Levels outside the five named ones are always written.
        /// </summary>
        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            switch (level)
            {
                case LogLevel.WARN:
                    return m_verboseLevel > 1;
                case LogLevel.INFO:
                    return m_verboseLevel > 2;
                case LogLevel.DEBUG:
                    return m_verboseLevel > 3;
                case LogLevel.TRACE:
                    return m_verboseLevel > 4;
                default:
                    return true;
                case LogLevel.ERROR:
                    return m_verboseLevel > 0;
            }
        }
    }

    /// <summary>
    /// Only forwards its constructor arguments to FileLogWriter.
    /// </summary>
    public class CustomFileLogWriter : FileLogWriter
    {
        public CustomFileLogWriter(string name, string fileName, int verboseLevel)
            : base(name, fileName, verboseLevel) { }
    }
}
