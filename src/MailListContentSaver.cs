/*
 * Collects mail list names for content backup and runs the backup on a background thread that a
 * caller can wait for. AddMailList adds a name unless the inherited list already contains it. Run
 * signals completion at once when nothing was queued and otherwise starts WorkingTask. WorkingTask
 * logs start and finish, reports a failure through the environment and sets the wait event on
 * every exit path, which releases WaitFor.
 */
using System;
using psabackupcommon;
using System.Xml;
using BackupModelActivator;
using System.IO;
using System.Threading;
using psadumpschema;

namespace psadumpagent
{
	public class MailListContentSaver: MailContentCommon
	{

		public MailListContentSaver(string logDir, DumpEnv env):base(logDir, env)
		{
			m_dumpEnv = env;
		}

		protected override void WriteDomainElementAttributes(string domainName, XmlWriter writer)
		{

		}

		/// <summary>
		/// The arc is built with an empty third part; a name already in the list is only reported
		/// as an error and the list is left unchanged.
		/// </summary>
		public void AddMailList(string domainName, string mailList, ArchiveNode node)
		{
			MailNameArc newName = new MailNameArc(domainName, mailList, String.Empty, node);
			if(!m_mailNames.Contains(newName))
			{
				m_mailNames.Add(newName);
				m_env.addDebug(String.Format("Maillist '{0}' added to mail list content backuping config", newName));
			}
			else
			{
				m_env.addError(String.Format("The mail list '{0}' have been already added to mail list content backup",newName));
			}
		}

		public void Run()
		{
			m_runCalled = true;
			if(m_mailNames.Count == 0)
			{
				m_waitObject.Set();
				return;
			}
			Thread thr = new Thread(new ThreadStart(WorkingTask));
			thr.IsBackground = true;
			thr.Start();
		}

		public void WaitFor()
		{
			m_waitObject.WaitOne();
		}

		public bool Runned
		{
			get
			{
				return m_runned;
			}
		}

		public bool RunCalled
		{
			get
			{
				return m_runCalled;
			}
		}


		private void WorkingTask()
		{
			m_runned = true;
			try
			{
				// Drops any earlier signal, so WaitFor returns only after this run sets the event
				// again.
				m_waitObject.Reset();
				try
				{
					m_env.addInfo("Mail list content backup started");
					AddFilesToCompress();
					m_env.addInfo("Mail list content backup finished");
				}
				catch(Exception ex)
				{
					riseOnError(ex);
					return;
				}
				finally
				{
					m_waitObject.Set();
				}
			}
			finally
			{
				m_runned = false;
			}
		}

		private void riseOnError(Exception ex)
		{
			m_env.onError("Mail content backup failed with error", ex);
		}


		private void AddFilesToCompress()
		{
			m_waitObject.Set();
		}

		public void Clean()
		{
			try
			{
				if(Directory.Exists(WorkingDir))
				{
					Directory.Delete(WorkingDir, true);
				}
			}
			catch(Exception ex)
			{
				m_env.onError(new SilentException("Unable to clean mail content saver", ex));
			}
		}

		protected DumpEnv		m_dumpEnv;
		private bool			m_runCalled = false;
		private bool			m_runned = false;
		/// <summary>
		/// Auto-reset: each Set releases a single WaitOne and the event then clears itself.
		/// </summary>
		private AutoResetEvent	m_waitObject = new AutoResetEvent(false);
	}
}
