/*
 * Defines the log levels and a base writer that checks each event with enableWrite and, if it
 * passes, hands it to the subclass's physicalWrite; by default every event is written.
 */
using System;

namespace psabackupcommon.Logger
{
    /// <summary>
    /// The numeric values follow declaration order, from ERROR as 0 to TRACE as 4.
    /// </summary>
    public enum LogLevel
    {
        ERROR,
        WARN,
        INFO,
        DEBUG,
        TRACE
    }

    /// <summary>
    /// Base of the log writers: write passes an event on to physicalWrite when enableWrite allows it.
    /// </summary>
    public abstract class AbstractLogWriter
    {
        protected string m_name;

        public AbstractLogWriter(string name)
        {
            m_name = name;
        }

        public void write(LogLevel level, DateTime date, string message, string details)
        {
            if (enableWrite(level, date, message, details))
            {
                physicalWrite(level, date, message, details);
            }
        }

        protected abstract void physicalWrite(LogLevel level, DateTime date, string message, string details);

        /// <summary>
        /// Subclasses override this to filter events; returning false drops the event before
        /// physicalWrite runs.
        /// </summary>
        protected virtual bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            return true;
        }
    }
}
