/*
 * Collects mail accounts, groups them by domain in first-seen order and renders them as an
 * Accounts XML string. MailContentRestorer uses that string to restore mail content on a
 * background thread: callers add accounts with AddMailNameRestoreInfo, set the dump file, call
 * Run, then WaitFor, which blocks until the thread signals. The thread hands the full account XML,
 * the log directory and the dump file to PSAMailBackupRestoreStarter, logs only a copy with masked
 * passwords, and waits for the restore to end. MailProvider creates one IMailProvider on first use
 * and returns it on every later call.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Specialized;

namespace psadumpagent
{
	using System.Xml;
	using psadumpschema;
	using PSA.mailmng;
    using MailProviderProxy;

	public abstract class MailContentCommon
	{
		/// <summary>
		/// Identity is domain plus user name, compared with string == and so case-sensitive; the
		/// password is ignored, so entries that differ only in password are equal.
		/// </summary>
		public class MailName
		{
			string m_userName;
			string m_domainName;
            string m_password;

			public MailName(string domainName, string userName, string password)
			{
				if (domainName == null)
					throw new ArgumentNullException("domainName");

				if (userName == null)
					throw new ArgumentNullException("userName");

				m_domainName = domainName;
				m_userName = userName;
                m_password = password;
    		}


			public static bool operator == (MailName mail1, MailName mail2)
			{
				// Calls Equals on the left operand, so mail1 must not be null.
				return mail1.Equals (mail2);
			}

			public static bool operator != (MailName mail1, MailName mail2)
			{
				return !(mail1 == mail2);
			}

			public string UserName
			{
				get  { return m_userName; }
			}

			public string DomainName
			{
				get { return m_domainName; }
			}

            public string Password
            {
                get { return m_password; }
            }

			public bool Equals (MailName mail)
			{
				return (m_domainName == mail.m_domainName) && (m_userName == mail.m_userName);
			}

			public override bool Equals (object obj)
			{
				// A null or non-MailName argument returns false.
				if (!(obj is MailName))
					return false;
				return this == (MailName)obj;
			}


			public override int GetHashCode()
			{
				// The hash uses only the domain name, which keeps it consistent with Equals
				// because equal names share a domain.
				return m_domainName.GetHashCode() + m_domainName.GetHashCode();
			}

			public override string ToString()
			{
				return string.Format("{0}@{1}", UserName, DomainName);
			}
		}

		/// <summary>
		/// MailName entries in insertion order; AddMailNameRestoreInfo keeps duplicates out.
		/// </summary>
		protected ArrayList m_mailNames = new ArrayList();
        protected CommonEnv m_env;
        private string m_logDir;

		public MailContentCommon(string logDir, CommonEnv env)
		{
            // Sets a static working directory on the starter, which affects every later use of it
            // in the process.
            PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";
            m_logDir = logDir;
            m_env = env;
		}

        protected string LogDir
        {
            get { return m_logDir; }
        }

		/// <summary>
		/// Returns the name unchanged when the provider's product name contains "Mail Enable";
		/// otherwise asks the provider for the real name.
		/// </summary>
		protected string GetRealDomainName(string domainName)
		{
			if (MailProvider.getProvider().getProductName().IndexOf("Mail Enable") > -1)
				return domainName;
			return MailProvider.getProvider().getRealDomainName(domainName);
		}

		protected StringCollection m_domains = new StringCollection();
		/// <summary>
		/// Maps a domain name to an ArrayList of its MailName entries; rebuilt together with
		/// m_domains.
		/// </summary>
		protected Hashtable m_domainMails = new Hashtable();

		/// <summary>
		/// Groups accounts per domain; m_domains keeps first-seen order, so output order follows
		/// the order accounts were added. Each call gathers them anew.
		/// </summary>
		protected void GatherDomainsInfo()
		{
			m_domains.Clear();
			m_domainMails.Clear();
			foreach (MailName mail in m_mailNames)
			{
				if (!m_domains.Contains(mail.DomainName))
					m_domains.Add(mail.DomainName);

				if (!m_domainMails.ContainsKey(mail.DomainName))
					m_domainMails[mail.DomainName] = new ArrayList();

				(m_domainMails[mail.DomainName] as ArrayList).Add(mail);			
			}
		}

		protected string GetAccountsStr()
		{
			return GetAccountsStr(true);
		}

		protected string GetAccountsStrWithMaskedPasswords()
		{
			return GetAccountsStr(false);
		}

		/// <summary>
		/// Example: accounts a@x, b@y and c@x produce &lt;Accounts&gt;&lt;Domain x&gt; with a and
		/// c, then &lt;Domain y&gt; with b; the Domain attributes come from the subclass.
		/// </summary>
		private string GetAccountsStr(bool includePasswords)
		{
			GatherDomainsInfo();
			string result;
			using(MemoryStream strStream = new MemoryStream())
			{
				XmlWriter writer = new XmlTextWriter(strStream, Encoding.ASCII);
				writer.WriteStartElement("Accounts");

				foreach (string domain in m_domains)
				{
					writer.WriteStartElement("Domain");
                    WriteDomainElementAttributes(domain, writer);
                    ArrayList mails = (ArrayList)m_domainMails[domain];

                    foreach (MailName mail in mails)
                    {
                        writer.WriteStartElement("Account");
                        writer.WriteAttributeString("Name", mail.UserName);
                        // The masked form writes five asterisks for every password and is the one
                        // used for logging.
                        writer.WriteAttributeString("Pwd", includePasswords ? mail.Password : "*****");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.Flush();
				writer.Close();
				result = Encoding.ASCII.GetString(strStream.ToArray());
			}
			return result;
		}

        public virtual void Clean()
        { }

        protected abstract void WriteDomainElementAttributes(string domainName, XmlWriter writer);

		/// <summary>
		/// Routes the restore engine's progress calls to the environment: log lines become debug
		/// entries, and errors and warnings both become an InformationalException passed to
		/// onError, with showWarning returning false. A named task logs Start when created and End
		/// on Dispose; clearing the name makes a second Dispose log nothing.
		/// </summary>
		protected class TaskProgressProxy : ITaskProgress
		{
			private string m_taskName;
			private CommonEnv m_env;

			public TaskProgressProxy(CommonEnv env)
			{
				m_env = env;
			}

			protected TaskProgressProxy(CommonEnv env, string taskName)
			{
				m_taskName = taskName;
				m_env = env;
				m_env.addDebug(string.Format("Start {0}", m_taskName));
			}

			#region ITaskProgress Members

			public void addLog(string name)
			{
				m_env.addDebug(name);
			}

			public ITask startTask(string name)
			{
				return new TaskProgressProxy(m_env, name);
			}

			public void showError(string message, string details)
			{
				message = PrepareMsg(message);
				m_env.onError(new InformationalException(message));
			}

			public bool showWarning(string message, string details)
			{
				message = PrepareMsg(message);
				m_env.onError(new InformationalException(message));
				return false;
			}

			#endregion

			#region ITask Members

			public void Dispose()
			{
				if (m_taskName != null)
					m_env.addDebug(string.Format("End {0}", m_taskName));
				m_taskName = null;
			}

			#endregion

			private string PrepareMsg(string message)
			{
				string[] lines = message.Split('\n');
				int n = 3;
				if (lines.Length > n)
				{
					message = lines[0];
					for (int i = 1; i < n; i++)
						message = message + Environment.NewLine + lines[i];
				}
				return message.Trim();
			}
		}		
	}
	internal sealed class MailContentRestorer : MailContentCommon
	{
		private string		m_dumpFile		= null;
		/// <summary>
		/// Starts unsignaled; it is set when the worker ends, or at once by Run when there is
		/// nothing to restore.
		/// </summary>
		AutoResetEvent		m_waitObject	= new AutoResetEvent(false);
		/// <summary>
		/// Set in Run before the thread starts, so WaitFor called right after Run still waits;
		/// cleared when the worker finishes.
		/// </summary>
		private bool		m_runned		= false;
	
        #region ProtectedMethods
        protected override void WriteDomainElementAttributes(string domainName, XmlWriter writer)
        {
            writer.WriteAttributeString("Name", domainName);
        }
        #endregion

        #region Constructor
		public MailContentRestorer(string logDir, RestoreEnv env) : base(logDir, env)
		{

		}
        #endregion

        #region public methods
		/// <summary>
		/// A repeated domain and user pair is ignored, so the first password given for an account
		/// is the one kept.
		/// </summary>
		public void AddMailNameRestoreInfo(string domainName, string mailName, string password)
		{
			m_env.addDebug(string.Format("AddMailNameRestoreInfo: {0}, {1}", domainName, mailName));
			string realDomainName = MailProvider.getProvider().getRealDomainName(domainName);
			MailName mail = new MailName(domainName, mailName, password);
			if (!m_mailNames.Contains(mail))
				m_mailNames.Add(mail);
		}

		public void SetDumpFile(string dumpFile)
		{
			m_dumpFile = dumpFile;
		}

		public void Run()
		{
			// With no accounts no thread starts and m_runned stays false, so WaitFor returns at
			// once.
			if (m_mailNames.Count == 0)
			{
				m_env.addDebug("There is no mail names that need to be restored.");
				m_waitObject.Set();
				return;
			}

			Thread thread = new Thread(new ThreadStart(this.WorkingTask));
			thread.IsBackground = true;
			m_runned = true;
			thread.Start();
		}
		public void WaitFor()
		{
			if (m_runned)
				m_waitObject.WaitOne();
		}
        #endregion

        #region RestorerEvents
        private void riseOnError(Exception ex)
        {
            m_env.addWarning("Mail content restore failed with error", ex.Message);
        }
        private void PSAMailBackupRestoreStarter_OnReadingStreamError(Exception ex)
        {
            riseOnError(ex);
        }
        #endregion

        #region private methods
		/// <summary>
		/// Any failure is logged as a warning rather than thrown; finally always unsubscribes the
		/// handler, signals waiters and clears the running flag.
		/// </summary>
		private void WorkingTask()
		{
			m_runned = true;
			try
			{
				// Drops any earlier signal so WaitFor waits for this run.
				m_waitObject.Reset();

				try
				{
					string accountsInfoStr = GetAccountsStr();
                    string accountsInfoStrForLog = GetAccountsStrWithMaskedPasswords();

					m_env.addDebug(string.Format("Mail content restore started. Dump path: {0}, Log directory: {1}. Account info: {2}",
						m_dumpFile,
                        LogDir,
						accountsInfoStrForLog));

                    PSAMailBackupRestoreStarter.OnReadingStreamError +=new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);
                    PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring", accountsInfoStr, LogDir, m_dumpFile, false);

					PSAMailBackupRestoreStarter.WaitForTerminate(new TaskProgressProxy(m_env));

					m_env.addDebug("Mail content restore finished");
				}
				catch(Exception e)
				{
					riseOnError(e);
					return;
				}
			}
			finally
			{
				// Removing with a new delegate instance works because delegate removal matches on
				// target and method.
				PSAMailBackupRestoreStarter.OnReadingStreamError -= new PSAMailBackupRestoreStarter.ErrorEventHandler(PSAMailBackupRestoreStarter_OnReadingStreamError);
				m_waitObject.Set();
				m_runned = false;
			}
		}
        #endregion

        public override void Clean()
        {
            m_env.addDebug("Mail content restore cleanup");
        }
	}

	public class MailProvider
	{
		static IMailProvider m_provider = null;

		/// <summary>
		/// Created on the first call and reused for the rest of the process.
		/// </summary>
		public static IMailProvider getProvider()
		{
			if (m_provider == null)
			{
				m_provider = MailProviderProxy.MailProviderProxy.getMailProvider();
			}

			return m_provider;
		}
	}
}
