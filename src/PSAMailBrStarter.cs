/*
 * Runs an external mail backup or restore utility as a child process and turns its formatted
 * standard output into nested progress tasks. A Start method builds the command line and calls
 * execUtil, which starts the process, opens an outer task, starts a background reader and writes
 * any account data to stdin. WaitForTerminate later stops that reader, reads the rest of the
 * output on the caller's thread into the caller's progress sink, checks the exit code and tears
 * everything down. All state is static, so only one utility runs at a time.
 */
using System;
using System.Xml.Schema;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Text;
using System.Collections;
using psabackupcommon;

namespace psadumpagent
{
	public class PSAMailbrStarter
	{
		#region Public Internal types
		/// <summary>
		/// Member names are the record prefixes of the utility's output: isKey matches the name
		/// plus a colon, e.g. "Step:", so renaming a member changes which records are recognised.
		/// </summary>
		public enum ProgressTypes
		{
			TaskStart,
			TaskEnd,
			Step,
			Error,
			Warning,
			LogError
		};

		public class Message
		{
			public Message(string text, string details)
			{
				Text = text;
				Details = details;
			}
			public string Text;
			public string Details;
		};
		#endregion
		#region Public Member variables
		public const string PSA_MAIL_BACKUP_UTIL = "PSAMailbackup.exe";
		public const string PSA_MAIL_RESTORE_UTIL = "PSAMailrestore.exe";

		/// <summary>
		/// Handlers are static and shared by all runs; with none attached, a read failure neither
		/// sets the failure flag nor stops the utility.
		/// </summary>
		public static event ErrorEventHandler OnReadingStreamError
		{
			add
			{
				s_onReadingStreamError += value;
			}
			remove
			{
				s_onReadingStreamError -= value;
			}
		}
		#endregion

		#region Simple Static Interface
		/// <summary>
		/// Returns once the utility is started, and WaitForTerminate must follow. AccountInfo is
		/// written to its stdin as one line; --logpath is added only for a non-empty log directory.
		/// </summary>
		public static void StartMailContentBackup(string TaskName, string AccountInfo, string LogDirecroty, string DumpDirectory)
		{
			if(TaskName == null)
				throw new ArgumentNullException("TaskName");
			if(AccountInfo == null)
				throw new ArgumentNullException("AccountInfo");
			if(DumpDirectory == null)
				throw new ArgumentNullException("DumpDirectory");

			string UtilName = PSA_MAIL_BACKUP_UTIL;
			if(WorkDirectory!=null)
				UtilName=Path.Combine(WorkDirectory, PSA_MAIL_BACKUP_UTIL);

			string cmdLine = String.Format("--pid={0} --formatoutput --dump=\"{1}\"", Process.GetCurrentProcess().Id, DumpDirectory);
			if(!String.IsNullOrEmpty(LogDirecroty))
				cmdLine += String.Format(" --logpath=\"{0}\"", LogDirecroty);
			execUtil(TaskName, UtilName, cmdLine, AccountInfo);
		}

		public static void StartMailContentBackupFromFile(string TaskName, string FileName, string LogDirecroty, string DumpDirectory)
		{
			if(TaskName == null)
				throw new ArgumentNullException("TaskName");
			if(FileName == null)
				throw new ArgumentNullException("FileName");
			if(DumpDirectory == null)
				throw new ArgumentNullException("DumpDirectory");

			string UtilName = PSA_MAIL_BACKUP_UTIL;
			if(WorkDirectory!=null)
				UtilName=Path.Combine(WorkDirectory, PSA_MAIL_BACKUP_UTIL);

			string cmdLine = String.Format("--pid={0} --account-file=\"{1}\" --formatoutput --dump=\"{2}\"", Process.GetCurrentProcess().Id, FileName, DumpDirectory);
			if(!String.IsNullOrEmpty(LogDirecroty))
				cmdLine += String.Format(" --logpath=\"{0}\"", LogDirecroty);
			execUtil(TaskName, UtilName, cmdLine, null);
		}
		
		/// <summary>
		/// Unlike backup, restore always needs a log directory, and DeleteDump adds --deletedump.
		/// </summary>
		public static void StartMailContentRestore(string TaskName, string AccountInfo, string LogDirecroty, string DumpDirectory, bool DeleteDump)
		{
			if(TaskName == null)
				throw new ArgumentNullException("TaskName");
			if(AccountInfo == null)
				throw new ArgumentNullException("AccountInfo");
			if(LogDirecroty == null)
				throw new ArgumentNullException("LogDirecroty");
			if(DumpDirectory == null)
				throw new ArgumentNullException("DumpDirectory");

			string UtilName = PSA_MAIL_RESTORE_UTIL;
			if(WorkDirectory!=null)
				UtilName=Path.Combine(WorkDirectory, PSA_MAIL_RESTORE_UTIL);

			string cmdLine = String.Format("--pid={0} --formatoutput --dump=\"{1}\" --logpath=\"{2}\"", Process.GetCurrentProcess().Id, DumpDirectory, LogDirecroty);
			if(DeleteDump)	
				cmdLine += " --deletedump";
			execUtil(TaskName, UtilName, cmdLine, AccountInfo);
		}

		public static void StartMailContentRestoreFromFile(string TaskName, string FileName, string LogDirecroty, string DumpDirectory, bool DeleteDump)
		{
			if(TaskName == null)
				throw new ArgumentNullException("TaskName");
			if(FileName == null)
				throw new ArgumentNullException("FileName");
			if(LogDirecroty == null)
				throw new ArgumentNullException("LogDirecroty");
			if(DumpDirectory == null)
				throw new ArgumentNullException("DumpDirectory");

			string UtilName = PSA_MAIL_RESTORE_UTIL;
			if(WorkDirectory!=null)
				UtilName=Path.Combine(WorkDirectory, PSA_MAIL_RESTORE_UTIL);

			string cmdLine = String.Format("--pid={0} --account-file=\"{1}\" --formatoutput --dump=\"{2}\" --logpath=\"{3}\"", Process.GetCurrentProcess().Id, FileName, DumpDirectory, LogDirecroty);
			if(DeleteDump)	
				cmdLine += " --deletedump";
			execUtil(TaskName, UtilName, cmdLine, null);
		}

		/// <summary>
		/// With no running utility this does nothing. Otherwise the process, open tasks and exit
		/// event are torn down even when the final read or the exit code check throws.
		/// </summary>
		public static void WaitForTerminate(ITaskProgress taskprogress)
		{
			if(m_workProcess != null)
			{
				ITaskProgress oldProgress = MailTask.TaskProgress;
				try
				{
					lock(syncObject)
					{
						// WaitOne(0) tests without blocking: if the utility is still running, the
						// event is set only to stop the reader after its pending read, then reset
						// so that only the Exited handler sets it again.
						if(m_waitEvent != null && !m_waitEvent.WaitOne(0, true))
						{
							m_waitEvent.Set();
							if(m_readThread != null)
								m_readThread.Join();
							m_readThread = null;
							m_waitEvent.Reset();
						}
						// An exit already signalled stops the reader on its own; it is joined all the
						// same.
						else if(m_readThread != null)
						{
							m_readThread.Join();
							m_readThread = null;
						}
					}
					// A failed read with a handler attached has already killed the utility, so the
					// final read and exit code check are skipped.
					if(!s_readingStreamFailed)
					{
						// Attaching the sink replays the open task chain and its buffered errors
						// and warnings into it.
						MailTask.TaskProgress = taskprogress;
						readStreamProc();
						m_workProcess.WaitForExit();
						if(!s_readingStreamFailed)
						{
							if(m_workProcess.ExitCode != 0)
							{
								throw new BUFatalException(String.Format("{0} exit with code {1}", m_workProcess.StartInfo.FileName, m_workProcess.ExitCode));
							}
						}
						// Ends the outer task from execUtil and any task the utility left open
						// while the caller's sink is still attached.
						MailTask.CloseAllTask();
					}
				}
				finally
				{
					// Clearing the process is what lets the next Start run; CloseAllTask repeats
					// here for paths where an exception skipped the one above.
					m_workProcess.Dispose();
					m_workProcess = null;
					MailTask.TaskProgress = oldProgress;
					MailTask.CloseAllTask();
					lock(syncObject)
					{
						if(m_waitEvent != null)
							m_waitEvent.Close();
						m_waitEvent = null;
					}
				}
			}
		}

		public static string WorkDirectory
		{
			get
			{
				return m_workDirectory;
			}
			set
			{
				m_workDirectory = value;
			}
		}

		#endregion
		#region protected data part
		/// <summary>
		/// One lock object for all runs, so the Exited handler can still take it after
		/// WaitForTerminate has cleared the process.
		/// </summary>
		private static object syncObject
		{
			get
			{
				return m_syncObject;
			}
		}

		/// <summary>
		/// Null or empty names throw argument exceptions outside the try, so only they escape
		/// unwrapped.
		/// </summary>
		private static void execUtil(string TaskName, string utilName, string arguments, string InputInfo)
		{
			if(TaskName==null)
				throw new ArgumentNullException("TaskName");
			if(TaskName==String.Empty)
				throw new ArgumentException("TaskName");
			if(utilName==null)
				throw new ArgumentNullException("utilName");
			if(utilName==String.Empty)
				throw new ArgumentException("utilName");

			try
			{
				if(m_workProcess!=null)
					throw new BUFatalException("Process alreary started!");

				// Clears a failure and an unfinished record left from the previous run before the new
				// output is read.
				s_readingStreamFailed=false;		
				m_readStream.SetLength(0);
				ProcessStartInfo psi = new ProcessStartInfo();
				psi.FileName=utilName;
				if(arguments!=null)
					psi.Arguments=arguments;
				psi.CreateNoWindow=true;
				// Standard output is parsed into tasks and standard input carries account data;
				// redirection requires UseShellExecute to be false.
				psi.RedirectStandardOutput=true;
				psi.RedirectStandardInput=true;
				psi.UseShellExecute=false;
				m_workProcess = Process.Start(psi);
				m_waitEvent = new ManualResetEvent(false);
				m_workProcess.Exited+=new EventHandler(m_workProcess_Exited);
				m_workProcess.EnableRaisingEvents=true;
				// The outer task is opened after the start, so a failed start opens no task, and before
				// the reader, so the utility's tasks nest in it.
				MailTask.NewTask(TaskName);
				m_readThread = new Thread(new ThreadStart(readStreamProc));
				m_readThread.Start();
				if(InputInfo!=null)
				{
					m_workProcess.StandardInput.WriteLine(InputInfo);
					m_workProcess.StandardInput.Flush();
				}
				// Every failure is rethrown as BUFatalException.
			}
			catch(Exception ex)
			{
				throw new BUFatalException(String.Format("Cannot start utility '{0}' [{1}]!", utilName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Runs first on the background thread and later on the caller's thread. Each read is
		/// started asynchronously so the wait can also wake on the exit event; any exception ends
		/// the loop through riseOnReadingStreamError.
		/// </summary>
		private static void readStreamProc()
		{
			try
			{
				byte[] buffer = new byte[4096];
				while(true)
				{
					IAsyncResult ior = m_workProcess.StandardOutput.BaseStream.BeginRead(buffer, 0, buffer.Length, null, null);
					// WaitAny returns the lowest signalled index, so a completed read wins over
					// the event when both are set.
					int index = WaitHandle.WaitAny(new WaitHandle[] {ior.AsyncWaitHandle, m_waitEvent});
					if(index == 0)
					{
						int byteread = m_workProcess.StandardOutput.BaseStream.EndRead(ior);
						if(byteread>0)
						{
							m_readStream.Write(buffer, 0, byteread);
							parseReadData();
						}
						else 
						{
							// Zero bytes means end of stream; the loop returns only once the event
							// is also set, otherwise it reads again.
							if(m_waitEvent.WaitOne(0, false))
								return;
						}
					}
					else
					{
						// execute end: the background reader stops after this read; the caller's thread
						// reads on to the end of the output.
						int byteread = m_workProcess.StandardOutput.BaseStream.EndRead(ior);
						if(byteread>0)
						{
							m_readStream.Write(buffer, 0, byteread);
							parseReadData();
							// m_readThread is null on the caller's thread, which keeps reading to
							// end of stream; the background thread stops after handling this
							// chunk.
							if(Thread.CurrentThread != m_readThread)
								continue;
						}
						break;
					}
				}
			}
			catch(Exception ex)
			{
				riseOnReadingStreamError(ex);
			}
		}


		/// <summary>
		/// Marks the run failed for WaitForTerminate, kills a running utility and calls each
		/// handler separately, swallowing handler exceptions so the rest still run.
		/// </summary>
		private static void riseOnReadingStreamError(Exception ex)
		{
			if(s_onReadingStreamError == null)
				return;
			s_readingStreamFailed = true;
			if(m_workProcess!=null)
				if(!m_workProcess.HasExited)
					m_workProcess.Kill();
			
			foreach(ErrorEventHandler hook in s_onReadingStreamError.GetInvocationList())
			{
				try
				{
					hook(ex);
				}
				catch
				{

				}
			}
		}


		/// <summary>
		/// Raised on another thread when the utility exits; the lock and null check cover
		/// WaitForTerminate closing the event at the same time.
		/// </summary>
		private static void m_workProcess_Exited(object sender, EventArgs e)
		{
			lock(syncObject)
			{
				if(m_waitEvent!=null)
					m_waitEvent.Set();
			}
		}

		/// <summary>
		/// Records end with LF, '.', CR. For Step:Copy followed by that terminator, the '.' sits at
		/// index 10, so bytes 0 to 9 trim to "Step:Copy", the step becomes "Copy" and position
		/// moves to 11, the CR, which the next record's Trim removes.
		/// </summary>
		private static void parseReadData()
		{
			int length=(int)m_readStream.Position;
			if(length>0)
			{
				byte[] buffer = m_readStream.GetBuffer();
				int position=0;
				// The scan stops one byte short of the end, so a terminator whose CR has not
				// arrived yet is found on the next call.
				for(int index=1;index<length-1; index++)
				{
					if((buffer[index]==m_separator[0])
						&&(buffer[index+1]==13)
						&&(buffer[index-1]==10))
					{
						string data = Encoding.UTF8.GetString(buffer, position, index - position).Trim();
						if(isKey(ref data, ProgressTypes.TaskStart))
						{
							MailTask.NewTask(data);
						}
						else if(isKey(ref data, ProgressTypes.TaskEnd))
						{
							MailTask.EndCurrentTask();
						}
						else if(isKey(ref data, ProgressTypes.Error))
						{
							MailTask.AddError(data, null);
						}
						else if(isKey(ref data, ProgressTypes.Warning))
						{
							MailTask.AddWarning(data, null);
						}
						else if(isKey(ref data, ProgressTypes.LogError))
						{
							// LogError records go to the log, not to the task's error list;
							// records with no known prefix are logged too.
							MailTask.AddLog(data, null);
						}
						else if(isKey(ref data, ProgressTypes.Step))
						{
							MailTask.Step = data;
						}
						else
						{
							MailTask.AddLog(data, null);
						}
						position=index+1;
					}
				}
				// Unparsed bytes after the last terminator are moved to the start of the stream,
				// leaving its position at their length for the next append.
				if(position>0)
				{
					m_readStream.SetLength(0);
					m_readStream.Write(buffer, position, length-position);
				}
			}
		}

		/// <summary>
		/// On a match the prefix is cut from data by reference, e.g. "TaskEnd:" leaves an empty
		/// string; on no match data is unchanged.
		/// </summary>
		private static bool isKey(ref string data, PSAMailbrStarter.ProgressTypes progressType)
		{
			string key = progressType.ToString()+":";
			if(data.StartsWith(key))
			{
				data=data.Substring(key.Length);
				return true;
			}
			else
				return false;
		}

		private static string m_workDirectory = null;
		private static readonly object m_syncObject = new Object();
		private static MemoryStream m_readStream = new MemoryStream();
		private static byte[] m_separator = new byte[]{0x2e};


		/// <summary>
		/// Open tasks form a static stack linked through m_parent with m_currentTask on top.
		/// Without a progress sink, errors and warnings are buffered in the task, merged into the
		/// parent when it ends and replayed once a sink is attached.
		/// </summary>
		public class MailTask
		{
			private static MailTask m_currentTask;
			private static object syncObject = new Object();
			private static ITaskProgress m_taskProgress;
			private static string m_step;

			private string m_name;
			private MailTask m_parent;
			private ITask m_task;
			private ArrayList m_errors = new ArrayList();
			private ArrayList m_warnings = new ArrayList();

			protected MailTask(string name)
			{
				if(name == null)
					throw new ArgumentNullException("name");
				m_name = name;
				m_parent = m_currentTask;
				m_currentTask=this;
				if(m_taskProgress != null)
					m_task=m_taskProgress.startTask(name);
			}
			public static MailTask NewTask(string Name)
			{
				lock(syncObject)
				{
					return new MailTask(Name);
				}
			}

			public static void EndCurrentTask()
			{
				lock(syncObject)
				{
					if(m_currentTask!= null)
						m_currentTask.EndTask();
				}
			}

			/// <summary>
			/// Pops this task and hands its messages to the parent; for the root task, whatever is
			/// still buffered is discarded.
			/// </summary>
			protected void EndTask()
			{
				m_currentTask=m_parent;
				if(m_task!=null)
					m_task.Dispose();

				if(m_parent != null)
					m_parent.AssignErrors(m_errors, m_warnings);
			}

			protected void AssignErrors(ArrayList errors, ArrayList warnings)
			{
				if(errors!=null)
					m_errors.AddRange(errors);
				if(warnings != null)
					m_warnings.AddRange(warnings);
			}

			public string Name
			{
				get
				{
					return m_name;
				}
			}

			protected void AddErrorMessage(string Text, string Details)
			{
				if(m_taskProgress != null)
					m_taskProgress.showError(Text, Details);
				else
					m_errors.Add(new PSAMailbrStarter.Message(Text, Details));
			}
			
			protected void AddWarningMessage(string Text, string Details)
			{
				if(m_taskProgress != null)
					m_taskProgress.showWarning(Text, Details);
				else
					m_warnings.Add(new PSAMailbrStarter.Message(Text, Details));
			}

			public static void AddError(string Text, string Details)
			{
				lock(syncObject)
				{
					if(m_currentTask != null)
						m_currentTask.AddErrorMessage(Text, Details);
				}
			}

			/// <summary>
			/// Needs no open task; without a sink the text is dropped.
			/// </summary>
			public static void AddLog(string Text, string Details)
			{
				lock(syncObject)
				{
					if(m_taskProgress != null)
					{
						m_taskProgress.addLog(Text);
						if(Details != null)
							m_taskProgress.addLog(Details);
					}
				}
			}

			public static void AddWarning(string Text, string Details)
			{
				lock(syncObject)
				{
					if(m_currentTask != null)
						m_currentTask.AddWarningMessage(Text, Details);
				}
			}

			protected void SetStep(string step)
			{
				if(m_task != null)
					m_task.addLog(step);
			}

			/// <summary>
			/// Null is stored but not logged; any other value is logged to the current task and to
			/// the sink.
			/// </summary>
			public static string Step
			{
				set
				{
					m_step = value;
					if(value != null)
					{
						lock(syncObject)
						{
							if(m_currentTask != null)
								m_currentTask.SetStep(value);
							if(m_taskProgress != null)
								m_taskProgress.addLog(value);
						}
					}
				}
				get
				{
					return m_step;
				}
			}

			/// <summary>
			/// Setting the same sink does nothing. A change disposes the old task handles up the
			/// chain, then restarts the chain root first in a non-null sink and flushes buffered
			/// messages into it.
			/// </summary>
			public static ITaskProgress TaskProgress
			{
				set
				{
					if(!Object.ReferenceEquals(m_taskProgress, value))
					{
						lock(syncObject)
						{
							if(m_taskProgress != null && m_currentTask != null)
								m_currentTask.eraseProgress(m_taskProgress);
							m_taskProgress = value;
							if(value != null && m_taskProgress!= null && m_currentTask != null)
								m_currentTask.playProgress(m_taskProgress);
						}
					}
				}
				get
				{
					return m_taskProgress;
				}
			}

			private void eraseProgress(ITaskProgress taskProgress)
			{
				if(m_task != null)
				{
					m_task.Dispose();
					m_task = null;
				}
				if(taskProgress != null)
					if(m_parent != null)
						m_parent.eraseProgress(taskProgress);
			}

			private void playProgress(ITaskProgress taskProgress)
			{
				if(m_parent != null)
					m_parent.playProgress(taskProgress);
				m_task = taskProgress.startTask(Name);
				foreach(Message msg in m_errors)
				{
					taskProgress.showError(msg.Text, msg.Details);
				}
				m_errors.Clear();
				foreach(Message msg in m_warnings)
				{
					taskProgress.showWarning(msg.Text, msg.Details);
				}
				m_warnings.Clear();
			}

			public static void CloseAllTask()
			{
				lock(syncObject)
				{
					while(m_currentTask!=null)
						m_currentTask.EndTask();
				}
			}

		};

		public delegate void ErrorEventHandler(Exception ex);
		
		private static event ErrorEventHandler s_onReadingStreamError;
		private static Process		m_workProcess = null;
		private static ManualResetEvent	m_waitEvent = null;
		private static Thread		m_readThread =null;
		private static bool			s_readingStreamFailed = false;
		#endregion

	}

}
