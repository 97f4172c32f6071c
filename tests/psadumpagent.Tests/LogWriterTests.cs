/*
 * Checks the text layout and level filtering of ConsoleLogWriter, CustomFileLogWriter and
 * FileLogWriter. The console tests point file descriptor 1 at a temporary file through libc calls,
 * so they run only where libc can be loaded. Redirecting standard output affects the whole
 * process, which is why the class belongs to the Serial collection.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using psabackupcommon.Logger;
using Xunit;

namespace psadumpagent.Tests
{
    [Collection("Serial")]
    public class LogWriterTests
    {
        /// <summary>
        /// A fixed time with 678 milliseconds makes the expected lines exact, including the .fff
        /// part.
        /// </summary>
        static readonly DateTime Date = new DateTime(2024, 1, 2, 3, 4, 5, 678);

        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int oldfd, int newfd);
        [DllImport("libc")] static extern int close(int fd);

        // ConsoleLogWriter writes to the raw standard output stream, so file descriptor 1 is
        // pointed at a file while the action runs.
        static string CaptureStandardOutput(Action action)
        {
            string file = Path.GetTempFileName();
            int fd = open(file, 0x241, 0x1A4); // O_WRONLY | O_CREAT | O_TRUNC, 0644
            // Keeps a copy of the real standard output so the finally block can put it back;
            // without it, the rest of the test run's output would keep going to the temporary
            // file.
            int saved = dup(1);
            dup2(fd, 1);
            try
            {
                action();
            }
            finally
            {
                // Restores descriptor 1 and closes both extra descriptors before the file is read.
                dup2(saved, 1);
                close(saved);
                close(fd);
            }
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        [Fact]
        public void ConsoleWriterPrintsOneLinePerEventWithDetailsFolded()
        {
            AbstractLogWriter writer = new ConsoleLogWriter("console", 5);
            string output = CaptureStandardOutput(() =>
            {
                writer.write(LogLevel.INFO, Date, "plain", null);
                writer.write(LogLevel.ERROR, Date, "first" + Environment.NewLine + "second", "why" + Environment.NewLine + "more");
            });
            // The expected lines end in "\r\n" even though the folded newlines are
            // Environment.NewLine, so the test requires a fixed CRLF line end from the console
            // writer.
            Assert.Equal("[2024-01-02 03:04:05.678] INFO: plain\r\n"
                + "[2024-01-02 03:04:05.678] ERROR: first second ( why more )\r\n", output);
        }

        [Fact]
        public void ConsoleWriterAtLevelThreeWritesUpToInfo()
        {
            // At level 3, ERROR, WARN and INFO are written, while DEBUG and TRACE are dropped.
            AbstractLogWriter writer = new ConsoleLogWriter("console", 3);
            string output = CaptureStandardOutput(() =>
            {
                foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
                    writer.write(level, Date, level.ToString().ToLower(), null);
            });
            Assert.Contains("ERROR: error", output);
            Assert.Contains("WARN: warn", output);
            Assert.Contains("INFO: info", output);
            Assert.DoesNotContain("DEBUG", output);
            Assert.DoesNotContain("TRACE", output);
        }

        [Fact]
        public void FileWriterAppendsEventsToTheFile()
        {
            string file = Path.GetTempFileName();
            // The earlier line proves the writer appends instead of overwriting.
            File.WriteAllText(file, "earlier" + Environment.NewLine);
            AbstractLogWriter writer = new CustomFileLogWriter("file", file, 3);
            writer.write(LogLevel.WARN, Date, "low disk", "C:" + Environment.NewLine + "D:");
            // Dropped at level 3, so only two lines follow "earlier".
            writer.write(LogLevel.DEBUG, Date, "hidden", null);
            writer.write(LogLevel.INFO, Date, "done", null);
            Assert.Equal(new[] { "earlier", "[2024-01-02 03:04:05.678] WARN: low disk ( C: D: )", "[2024-01-02 03:04:05.678] INFO: done" },
                File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void FileWriterAtLevelZeroWritesNotEvenErrors()
        {
            // A fresh GUID name ensures the file does not exist beforehand, unlike
            // GetTempFileName, which creates it; at level 0 the write must not even create the
            // file.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".log");
            new FileLogWriter("file", file, 0).write(LogLevel.ERROR, Date, "failed", null);
            Assert.False(File.Exists(file));
        }
    }
}
