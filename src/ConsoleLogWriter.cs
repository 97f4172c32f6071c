/*
 * Writes each log entry to the process's standard output as one UTF-8 line ending in CR LF. A
 * numeric verbose level decides which levels are written. enableWrite applies that level to each
 * entry, and physicalWrite formats the entry through createMessage before writing it.
 */
using System;
using System.Text;
using System.Globalization;
using System.IO;

using psabackupcommon.Logger;

namespace psadumpagent
{
    public class ConsoleLogWriter : AbstractLogWriter
    {
        /// <summary>
        /// Higher values let more levels through. See enableWrite for the thresholds.
        /// </summary>
        int m_verboseLevel;

        public ConsoleLogWriter(string name, int verboseLevel) : base(name) 
        {
            m_verboseLevel = verboseLevel;
        }

        protected virtual string createMessage(LogLevel level, DateTime date, string message, string details)
        {
            // The timestamp is formatted with the invariant culture and millisecond precision, so
            // the text does not change with the machine's locale.
            string m = string.Format("[{1}] {0}: {2}", level, date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo), message);
            if (details != null && details != string.Empty)
            {
                // Line breaks in both message and details become spaces, so each entry stays on
                // one console line. This only happens when details is non-empty, so a multi-line
                // message with no details keeps its breaks.
                m = string.Format("{0} ( {1} )", m.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            }
            return m;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            try
            {
                // Any exception from formatting or writing is swallowed by the empty catch below.
                // The entry is then lost, but no error reaches the caller.
                string m = createMessage(level, date, message, details);
                byte[] msg = System.Text.Encoding.UTF8.GetBytes(m);
                // Writing bytes to the raw stdout stream skips Console's text encoding. The output
                // is UTF-8 whatever the console code page is. The stream is opened and disposed
                // for each entry.
                using (Stream ss = Console.OpenStandardOutput())
                {
                    ss.Write(msg, 0, msg.Length);
                    ss.Write(new byte[] { 13, 10 }, 0, 2); // special for windows: end of line = \r\n
                }
            }
            catch (Exception) {}
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            // An entry passes when the verbose level exceeds the level's rank: ERROR needs more
            // than 0, WARN more than 1, INFO more than 2, DEBUG more than 3 and TRACE more than 4.
            // For example, verbose level 3 passes ERROR, WARN and INFO but not DEBUG. Any other
            // level value is always written, even at level 0.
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
}
