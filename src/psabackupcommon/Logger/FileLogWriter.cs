/*
 * Writes each log event as one line appended to the named file, with the timestamp always in an
 * invariant-culture format so the text does not change with the machine's locale.
 */
using System;
using System.Globalization;
using System.IO;

namespace psabackupcommon.Logger
{
    /// <summary>
    /// Appends one line per event to a file: "[yyyy-MM-dd HH:mm:ss.fff] LEVEL: message ( details )".
    /// </summary>
    public class FileLogWriter : AbstractLogWriter
    {
        string m_fileName;

        public FileLogWriter(string name, string fileName) : base(name)
        {
            m_fileName = fileName;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            // Example: WARN at 2024-01-02 03:04:05.678 with "low disk" gives "[2024-01-02
            // 03:04:05.678] WARN: low disk".
            string m = string.Format("[{1}] {0}: {2}", level, date.ToString("yyyy-MM-dd HH:mm:ss.fff", DateTimeFormatInfo.InvariantInfo), message);
            if (details != null && details != string.Empty)
            {
                // Newlines become spaces so an event stays on one line, e.g. details "C:" NewLine
                // "D:" give "... low disk ( C: D: )".
                m = string.Format("{0} ( {1} )", m.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            }
            // Keeps two threads sharing this writer from appending to the file at once.
            lock (this)
            {
                File.AppendAllText(m_fileName, m + Environment.NewLine);
            }
        }
    }
}
