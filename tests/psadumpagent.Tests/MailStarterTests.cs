using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace psadumpagent.Tests
{
    /// <summary>
    /// Runs the starters against the stand-in utilities built beside the tests.
    /// </summary>
    [Collection("Serial")]
    public class MailStarterTests : IDisposable
    {
        /// <summary>
        /// startTask returns the sink itself, so every task name lands in one list; because the
        /// explicit ITask.addLog does nothing, Logs only fills through the progress's addLog.
        /// </summary>
        class Sink : ITaskProgress, ITask
        {
            public List<string> Tasks = new List<string>();
            public List<string> Logs = new List<string>();
            public List<string> Errors = new List<string>();
            public List<string> Warnings = new List<string>();
            /// <summary>
            /// Milliseconds that showError sleeps per error, to make the sink slower than the
            /// utility.
            /// </summary>
            public int ErrorDelay;

            public void addLog(string name) { Logs.Add(name); }
            public ITask startTask(string name) { Tasks.Add(name); return this; }
            public void showError(string message, string details) { Thread.Sleep(ErrorDelay); Errors.Add(message); }
            public bool showWarning(string message, string details) { Warnings.Add(message); return true; }
            void ITask.addLog(string name) { }
            public void Dispose() { }
        }

        // The output of the utility read before WaitForTerminate attaches the sink (at most one
        // 4096-byte chunk) reaches no sink, so the first domain holds enough mailboxes that the
        // last domain's records always come later.
        static readonly List<string> Mailboxes = new List<string>();
        /// <summary>
        /// One line of XML with 150 example.com accounts, then anna and bob in example.org;
        /// Mailboxes lists the same mailboxes in the order the dump must hold them.
        /// </summary>
        static readonly string Accounts;

        static MailStarterTests()
        {
            StringBuilder xml = new StringBuilder("<Accounts><Domain Name=\"example.com\">");
            for (int i = 0; i < 150; i++)
            {
                // {0:000} pads the number, e.g. 7 gives user007; the "secret" passwords let a test
                // check that none reaches the dump.
                xml.AppendFormat("<Account Name=\"user{0:000}\" Pwd=\"secret{0}\"/>", i);
                Mailboxes.Add(string.Format("user{0:000}@example.com", i));
            }
            xml.Append("</Domain><Domain Name=\"example.org\"><Account Name=\"anna\" Pwd=\"pw1\"/><Account Name=\"bob\" Pwd=\"pw2\"/></Domain></Accounts>");
            Mailboxes.Add("anna@example.org");
            Mailboxes.Add("bob@example.org");
            Accounts = xml.ToString();
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh directory.
        /// </summary>
        string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public MailStarterTests()
        {
            Directory.CreateDirectory(m_dir);
            // Static settings, so the test that points WorkDirectory elsewhere cannot leak into
            // others: each constructor resets it.
            PSAMailBackupRestoreStarter.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
            PSAMailbrStarter.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        static void AssertSawBothDomains(Sink sink)
        {
            Assert.Contains("example.com", sink.Tasks);
            Assert.Contains("example.org", sink.Tasks);
            Assert.Contains("anna@example.org", sink.Logs);
            Assert.Contains("bob@example.org", sink.Logs);
        }

        string Backup()
        {
            string dump = Path.Combine(m_dir, "mail.dump");
            Sink sink = new Sink();
            // Adds an empty example.net domain only here; it causes the single expected warning
            // and contributes no mailbox to the dump.
            string accounts = Accounts.Replace("</Accounts>", "<Domain Name=\"example.net\"/></Accounts>");
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content backup", accounts, m_dir, dump);
            PSAMailBackupRestoreStarter.WaitForTerminate(sink);
            // The name given to Start also arrives as a task, alongside the per-domain tasks.
            Assert.Contains("Mail content backup", sink.Tasks);
            AssertSawBothDomains(sink);
            Assert.Empty(sink.Errors);
            Assert.Equal(new[] { "example.net has no mailboxes" }, sink.Warnings);
            return dump;
        }

        [Fact]
        public void BackupReportsEachMailboxAndDumpsIt()
        {
            string dump = Backup();
            // The dump follows domain order and then account order, without passwords.
            Assert.Equal(Mailboxes, File.ReadAllLines(dump));
            Assert.DoesNotContain("secret", File.ReadAllText(dump));
        }

        [Fact]
        public void RestoreReportsAMailboxTheDumpLacksAndDeletesTheDump()
        {
            string dump = Backup();
            // Only the last domain ends with "</Domain></Accounts>", so carol joins example.org.
            string accounts = Accounts.Replace("</Domain></Accounts>", "<Account Name=\"carol\" Pwd=\"pw3\"/></Domain></Accounts>");
            Sink sink = new Sink();
            PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring", accounts, m_dir, dump, true);
            PSAMailBackupRestoreStarter.WaitForTerminate(sink);

            AssertSawBothDomains(sink);
            // The starter prefixes the utility's error text with "Mail content restoration error:
            // ", and a missing mailbox produces no step log.
            Assert.Equal(new[] { "Mail content restoration error: carol@example.org is not in the dump" }, sink.Errors);
            Assert.DoesNotContain("carol@example.org", sink.Logs);
            // true deleted the dump once the restore finished.
            Assert.False(File.Exists(dump));
        }

        // The sink is slower than the utility, which exits with much of its output still unread.
        [Fact]
        public void RestoreReportsEveryErrorTheUtilityWroteBeforeItExited()
        {
            string dump = Path.Combine(m_dir, "empty.dump");
            // An empty dump makes each of the 600 accounts an error.
            File.WriteAllText(dump, "");
            StringBuilder accounts = new StringBuilder("<Accounts><Domain Name=\"example.com\">");
            for (int i = 0; i < 600; i++)
                accounts.AppendFormat("<Account Name=\"user{0}\" Pwd=\"pw\"/>", i);
            accounts.Append("</Domain></Accounts>");

            Sink sink = new Sink { ErrorDelay = 1 };
            PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring", accounts.ToString(), m_dir, dump, false);
            PSAMailBackupRestoreStarter.WaitForTerminate(sink);
            // At 1 ms per error, handling takes far longer than the utility runs, so all 600 only
            // arrive if WaitForTerminate keeps reading the output left after the process exits.
            Assert.Equal(600, sink.Errors.Count);

            sink = new Sink { ErrorDelay = 1 };
            PSAMailbrStarter.StartMailContentRestore("Mail content restoring", accounts.ToString(), m_dir, dump, false);
            PSAMailbrStarter.WaitForTerminate(sink);
            Assert.Equal(600, sink.Errors.Count);
        }

        [Fact]
        public void RestoreFromAMissingDumpFailsWithTheExitCode()
        {
            PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring", Accounts, m_dir, Path.Combine(m_dir, "none.dump"), false);
            BUFatalException ex = Assert.Throws<BUFatalException>(() => PSAMailBackupRestoreStarter.WaitForTerminate(new Sink()));
            Assert.Contains("exit with code 1", ex.Message);
        }

        [Fact]
        public void AUtilityThatCannotStartIsFatal()
        {
            // An empty directory has no utilities, so the Start call itself throws.
            PSAMailBackupRestoreStarter.WorkDirectory = m_dir;
            BUFatalException ex = Assert.Throws<BUFatalException>(() =>
                PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content backup", Accounts, null, Path.Combine(m_dir, "mail.dump")));
            Assert.StartsWith("Cannot start utility", ex.Message);
        }

        [Fact]
        public void NullAccountsStartNothing()
        {
            // Null accounts throw before anything is launched; the following WaitForTerminate then
            // returns without reporting anything or writing any file.
            Assert.Throws<ArgumentNullException>(() =>
                PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content backup", null, null, Path.Combine(m_dir, "mail.dump")));
            Sink sink = new Sink();
            PSAMailBackupRestoreStarter.WaitForTerminate(sink);
            Assert.Empty(sink.Tasks);
            Assert.Empty(Directory.GetFiles(m_dir));
        }

        [Fact]
        public void OlderStarterBacksUpAndRestoresThroughStandardInput()
        {
            string dump = Path.Combine(m_dir, "mail.dump");
            Sink sink = new Sink();
            PSAMailbrStarter.StartMailContentBackup("Mail content backup", Accounts, null, dump);
            PSAMailbrStarter.WaitForTerminate(sink);
            AssertSawBothDomains(sink);
            Assert.Equal(Mailboxes, File.ReadAllLines(dump));

            sink = new Sink();
            PSAMailbrStarter.StartMailContentRestore("Mail content restoring", Accounts, m_dir, dump, false);
            PSAMailbrStarter.WaitForTerminate(sink);
            AssertSawBothDomains(sink);
            Assert.Empty(sink.Errors);
            // false left the dump in place.
            Assert.True(File.Exists(dump));
        }

        [Fact]
        public void OlderStarterReadsAccountsFromAFile()
        {
            string dump = Path.Combine(m_dir, "mail.dump");
            string accountFile = Path.Combine(m_dir, "accounts.xml");
            File.WriteAllText(accountFile, Accounts);
            Sink sink = new Sink();
            // Here the accounts are given as the path of a file rather than as the XML itself.
            PSAMailbrStarter.StartMailContentBackupFromFile("Mail content backup", accountFile, m_dir, dump);
            PSAMailbrStarter.WaitForTerminate(sink);
            AssertSawBothDomains(sink);
            Assert.Equal(Mailboxes, File.ReadAllLines(dump));

            sink = new Sink();
            PSAMailbrStarter.StartMailContentRestoreFromFile("Mail content restoring", accountFile, m_dir, dump, true);
            PSAMailbrStarter.WaitForTerminate(sink);
            AssertSawBothDomains(sink);
            Assert.Empty(sink.Errors);
            Assert.False(File.Exists(dump));
            // Passing m_dir as the third argument makes the restore utility keep its log there,
            // named after the utility.
            Assert.Contains("Step:bob@example.org", File.ReadAllLines(Path.Combine(m_dir, "PSAMailrestore.log")));
        }
    }
}
