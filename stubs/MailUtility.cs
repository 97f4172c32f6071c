// Stand-in for the mail server's utilities PSAMailbackup.exe and PSAMailrestore.exe, which
// don't exist here. The same source is built under both names; the program tells backup from
// restore by its own file name. It writes the records the starters parse ("text\r\n.\r\n") and
// keeps a dump file of one "user@domain" line per mailbox, without passwords.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace MailUtility
{
	public class Program
	{
		static string m_logFile;

		static int Main(string[] args)
		{
			string dumpFile = null, logPath = null, accountFile = null;
			bool deleteDump = false;
			foreach (string arg in args)
			{
				int eq = arg.IndexOf('=');
				string name = eq < 0 ? arg : arg.Substring(0, eq);
				string value = eq < 0 ? null : arg.Substring(eq + 1).Trim('"');
				if (name == "--dump-file" || name == "--dump")
					dumpFile = value;
				else if (name == "--logpath")
					logPath = value;
				else if (name == "--account-file")
					accountFile = value;
				else if (name == "--deletedump")
					deleteDump = true;
			}

			string utilName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
			if (!String.IsNullOrEmpty(logPath))
				m_logFile = Path.Combine(logPath, utilName + ".log");

			XmlDocument accounts = new XmlDocument();
			accounts.LoadXml(accountFile != null ? File.ReadAllText(accountFile) : Console.In.ReadLine());
			if (utilName.EndsWith("restore", StringComparison.OrdinalIgnoreCase))
				return Restore(accounts, dumpFile, deleteDump);
			return Backup(accounts, dumpFile);
		}

		static int Backup(XmlDocument accounts, string dumpFile)
		{
			List<string> mailboxes = new List<string>();
			foreach (XmlElement domain in accounts.SelectNodes("/Accounts/Domain"))
			{
				string domainName = domain.GetAttribute("Name");
				Record("TaskStart:" + domainName);
				if (domain.SelectNodes("Account").Count == 0)
					Record("Warning:" + domainName + " has no mailboxes");
				foreach (XmlElement account in domain.SelectNodes("Account"))
				{
					string mailbox = account.GetAttribute("Name") + "@" + domainName;
					Record("Step:" + mailbox);
					mailboxes.Add(mailbox);
				}
				Record("TaskEnd:" + domainName);
			}
			File.WriteAllLines(dumpFile, mailboxes.ToArray());
			return 0;
		}

		static int Restore(XmlDocument accounts, string dumpFile, bool deleteDump)
		{
			HashSet<string> dumped;
			try
			{
				dumped = new HashSet<string>(File.ReadAllLines(dumpFile));
			}
			catch (Exception ex)
			{
				Record(String.Format("Error:Cannot read dump '{0}': {1}", dumpFile, ex.Message));
				return 1;
			}
			foreach (XmlElement domain in accounts.SelectNodes("/Accounts/Domain"))
			{
				string domainName = domain.GetAttribute("Name");
				Record("TaskStart:" + domainName);
				foreach (XmlElement account in domain.SelectNodes("Account"))
				{
					string mailbox = account.GetAttribute("Name") + "@" + domainName;
					if (dumped.Contains(mailbox))
						Record("Step:" + mailbox);
					else
						Record("Error:" + mailbox + " is not in the dump");
				}
				Record("TaskEnd:" + domainName);
			}
			if (deleteDump)
				File.Delete(dumpFile);
			return 0;
		}

		static void Record(string text)
		{
			Console.Out.Write(text + "\r\n.\r\n");
			Console.Out.Flush();
			if (m_logFile != null)
				File.AppendAllText(m_logFile, text + Environment.NewLine);
		}
	}
}
