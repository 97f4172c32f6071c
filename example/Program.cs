/*
 * Turns each USER@DOMAIN:PASSWORD argument into an Account element under a Domain element of one
 * Accounts XML document. That XML goes to PSAMailBackupRestoreStarter twice: first for a backup
 * into the dump file, then, once the backup has ended, for a restore from that file. Each Start
 * call is followed by WaitForTerminate, which reports the run to a fresh ConsoleProgress. A
 * BUFatalException from any step makes the program return 1, and too few arguments make it return
 * 2.
 */
using System;
using System.IO;
using System.Xml;
using psabackupcommon.Logger;
using psadumpagent;

// Backs up the mail content of the given accounts with the stand-in utilities beside this
// program, then restores it, logging the progress to the console.
class Program
{
    /// <summary>
    /// Serves both as the progress handed to WaitForTerminate and as the tasks its startTask
    /// returns, each writing to the console through its own ConsoleLogWriter.
    /// </summary>
    class ConsoleProgress : ITaskProgress, ITask
    {
        AbstractLogWriter m_log = new ConsoleLogWriter("example", 5);
        string m_task;

        public void addLog(string name) { m_log.write(LogLevel.DEBUG, DateTime.Now, name, null); }
        void ITask.addLog(string name) { } // a task's steps reach the progress's addLog too
        public void showError(string message, string details) { m_log.write(LogLevel.ERROR, DateTime.Now, message, details); }

        public bool showWarning(string message, string details)
        {
            m_log.write(LogLevel.WARN, DateTime.Now, message, details);
            return true;
        }

        public ITask startTask(string name)
        {
            m_log.write(LogLevel.INFO, DateTime.Now, "Start " + name, null);
            // A new instance per task carries that task's name, so its Dispose can log which task
            // ended.
            ConsoleProgress task = new ConsoleProgress();
            task.m_task = name;
            return task;
        }

        public void Dispose() { m_log.write(LogLevel.INFO, DateTime.Now, "End " + m_task, null); }
    }

    static int Main(string[] args)
    {
        // A dump file and at least one account are required.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: MailBackupExample.exe DUMP_FILE USER@DOMAIN:PASSWORD...");
            return 2;
        }
        string dumpFile = Path.GetFullPath(args[0]);

        // <Accounts><Domain Name="d"><Account Name="u" Pwd="p"/></Domain>...</Accounts>
        XmlDocument doc = new XmlDocument();
        XmlElement accounts = doc.CreateElement("Accounts");
        for (int i = 1; i < args.Length; i++)
        {
            int at = args[i].IndexOf('@'), colon = args[i].IndexOf(':', at + 1);
            string domainName = args[i].Substring(at + 1, colon - at - 1);
            // Reuses a Domain already made by an earlier argument, so accounts of one domain are
            // grouped under a single element.
            XmlElement domain = (XmlElement)accounts.SelectSingleNode("Domain[@Name='" + domainName + "']");
            if (domain == null)
            {
                domain = (XmlElement)accounts.AppendChild(doc.CreateElement("Domain"));
                domain.SetAttribute("Name", domainName);
            }
            XmlElement account = (XmlElement)domain.AppendChild(doc.CreateElement("Account"));
            account.SetAttribute("Name", args[i].Substring(0, at));
            account.SetAttribute("Pwd", args[i].Substring(colon + 1));
        }

        // The starters launch the utilities from this directory; the tests show that a directory
        // without them makes the Start call throw BUFatalException.
        PSAMailBackupRestoreStarter.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            PSAMailBackupRestoreStarter.StartMailContentBackup("Mail content backup", accounts.OuterXml, null, dumpFile);
            // WaitForTerminate must follow each Start call, and the restore may only start after
            // it returns, since the restore reads the dump the backup writes; a failing utility
            // surfaces here as BUFatalException.
            PSAMailBackupRestoreStarter.WaitForTerminate(new ConsoleProgress());
            // The last argument false keeps the dump file; the tests show true deletes it after
            // the restore.
            PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring", accounts.OuterXml, Path.GetDirectoryName(dumpFile), dumpFile, false);
            PSAMailBackupRestoreStarter.WaitForTerminate(new ConsoleProgress());
        }
        catch (BUFatalException ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }
        return 0;
    }
}
