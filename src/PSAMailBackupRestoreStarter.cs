/*
 * Runs one external mail backup or restore utility at a time as a child process and turns its
 * redirected standard output into nested progress tasks, steps, errors, warnings and log lines.
 * StartMailContentBackup or StartMailContentRestore builds the command line and calls execUtil.
 * execUtil starts the process, opens the outer task, feeds the account data on standard input and
 * starts a background thread running readStreamProc. That thread appends output to a shared
 * buffer, which parseReadData splits into records. MailTask keeps errors and warnings until a
 * progress sink is attached, while log lines and steps seen before that are not kept.
 * WaitForTerminate must follow each start: it stops the background reader, attaches the caller's
 * sink, reads the rest of the output on the calling thread, checks the exit code and clears the
 * shared static state.
 */
namespace psadumpagent
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Text;
	using System.Collections;

	public sealed class PSAMailBackupRestoreStarter
	{
		#region Public Events
		public delegate void ErrorEventHandler(Exception ex);

		/// <summary>
		/// Handlers run on whichever thread was reading when the failure happened. With no handler
		/// subscribed, a read failure is not recorded, and the exit-code check still runs.
		/// </summary>
		public static event ErrorEventHandler OnReadingStreamError
		{
			add { s_onReadingStreamError += value; }
			remove { s_onReadingStreamError -= value; }
		}

		/// <summary>
		/// Set only by riseOnReadingStreamError and reset at each launch. While true,
		/// WaitForTerminate skips the final read and the exit-code check.
		/// </summary>
		private static bool s_readingStreamFailed;
		private static ErrorEventHandler s_onReadingStreamError;
		#endregion

		#region Constants
		public const string PSA_MAIL_BACKUP_UTIL = "PSAMailbackup.exe";
		public const string PSA_MAIL_RESTORE_UTIL = "PSAMailrestore.exe";
		#endregion

		#region Public Methods
		public static void StartMailContentBackup(
			string TaskName,
			string AccountInfo,
			string logDirectory,
			string dumpFile
		) {
			if (TaskName == null) {
				throw new ArgumentNullException("TaskName");
			}
			// AccountInfo is written as one line to the utility's standard input by execUtil.
			if (AccountInfo == null) {
				throw new ArgumentNullException("AccountInfo");
			}
			if (dumpFile == null) {
				throw new ArgumentNullException("dumpFile");
			}

			// A null WorkDirectory leaves the bare file name for the process start to resolve.
			string utilName = PSA_MAIL_BACKUP_UTIL;
			if (WorkDirectory != null) {
				utilName = Path.Combine(WorkDirectory, PSA_MAIL_BACKUP_UTIL);
			}

			string arguments =
				String.Format("--pid={0} --formatoutput --dump-file=\"{1}\"",
					Process.GetCurrentProcess().Id,
					dumpFile
				);
			// Here --logpath is added only for a non-empty directory; restore instead rejects null
			// and always passes it.
			if (!String.IsNullOrEmpty(logDirectory)) {
				arguments += String.Format(" --logpath=\"{0}\"",
					logDirectory
				);
			}

			execUtil(TaskName, utilName, arguments, AccountInfo);
		}

		public static void StartMailContentRestore(
			string TaskName,
			string AccountInfo,
			string LogDirectory,
			string dumpFile,
			bool DeleteDump
		) {
			if (TaskName == null) {
				throw new ArgumentNullException("TaskName");
			}
			if (AccountInfo == null) {
				throw new ArgumentNullException("AccountInfo");
			}
			// Null is rejected, but an empty string still goes out as an empty --logpath value.
			if (LogDirectory == null) {
				throw new ArgumentNullException("LogDirectory");
			}
			if (dumpFile == null) {
				throw new ArgumentNullException("dumpFile");
			}

			string utilName = PSA_MAIL_RESTORE_UTIL;
			if (WorkDirectory != null) {
				utilName = Path.Combine(WorkDirectory, PSA_MAIL_RESTORE_UTIL);
			}

			string arguments =
				String.Format("--pid={0} --formatoutput --dump-file=\"{1}\" --logpath=\"{2}\"",
					Process.GetCurrentProcess().Id, dumpFile, LogDirectory
				);
			if (DeleteDump) {
				arguments += " --deletedump";
			}
			execUtil(TaskName, utilName, arguments, AccountInfo);
		}

		public static void WaitForExit()
		{
			WaitForTerminate(null);
		}

		/// <summary>
		/// Blocks until the utility finishes, reporting the rest of its output to taskprogress,
		/// which is null when called from WaitForExit. Does nothing when no process is running.
		/// Throws BUFatalException for a non-zero exit code unless a read failure was already
		/// reported. The process, the event and the tasks are released on every path.
		/// </summary>
		public static void WaitForTerminate(ITaskProgress taskprogress)
		{
			if (m_workProcess != null)
			{
				// Restored in the finally block, so the sink passed in stays attached only for
				// this wait.
				ITaskProgress origTaskProgress = MailTask.TaskProgress;
				try
				{
					lock(syncObject) {
						// An unsignalled event means the utility is still running. The event is
						// set only to make the background reader stop, then reset so the
						// foreground read below waits for the real signal from the Exited handler.
						if (m_waitEvent != null && !m_waitEvent.WaitOne(0, true))
						{
							m_waitEvent.Set();
							if (m_readThread != null)
								m_readThread.Join();
							m_readThread = null;
							m_waitEvent.Reset();
						}
						// An exit already signalled stops the reader on its own; it is joined all the
						// same.
						else if (m_readThread != null)
						{
							m_readThread.Join();
							m_readThread = null;
						}
					}
					if (!s_readingStreamFailed) {
						// Attaching the sink replays the tasks opened so far and shows the errors
						// and warnings collected without one.
						MailTask.TaskProgress = taskprogress;
						// Runs on this thread and keeps reading until the exit event is set and
						// the stream returns zero bytes, so all remaining records reach the sink
						// before the exit code is read.
						readStreamProc();
						m_workProcess.WaitForExit();
						if (!s_readingStreamFailed && m_workProcess.ExitCode != 0)
							throw new BUFatalException(
								String.Format(
									"{0} exit with code {1}",
									m_workProcess.StartInfo.FileName,
									m_workProcess.ExitCode
								)
							);
						// Ends every open task, passing collected errors and warnings upward; the
						// finally block repeats this for the failure paths.
						MailTask.CloseAllTask();
					}
				}
				finally
				{
					m_workProcess.Dispose();
					m_workProcess = null;
					MailTask.TaskProgress = origTaskProgress;
					MailTask.CloseAllTask();
					lock (syncObject)
					{
						// Closed under the same lock as the Exited handler, so that handler cannot
						// set an event that is being closed.
						if (m_waitEvent != null)
							m_waitEvent.Close();
						m_waitEvent = null;
					}
				}
			}
		}
		#endregion

		#region Public Properties
		public static string WorkDirectory
		{
			get { return m_workDirectory; }
			set { m_workDirectory = value; }
		}
		/// <summary>
		/// One lock object for all runs, so the Exited handler can still take it after
		/// WaitForTerminate has cleared the process.
		/// </summary>
		private static object syncObject
		{
			get { return m_syncObject; }
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Empty names fail as ArgumentException. Anything inside the try, including the
		/// already-running check, comes out wrapped in a BUFatalException that names the utility.
		/// </summary>
		private static void execUtil(
			string TaskName,
			string utilName,
			string arguments,
			string InputInfo
		) {
			if (String.IsNullOrEmpty(TaskName)) {
				throw new ArgumentException("TaskName");
			}
			if (String.IsNullOrEmpty(utilName)) {
				throw new ArgumentException("utilName");
			}

			try
			{
				if (m_workProcess != null)
					throw new BUFatalException("Process already started!");

				// Cleared before each launch so an earlier failure does not suppress this run's
				// exit-code check and an earlier run's unfinished record does not start its output.
				s_readingStreamFailed = false;
				m_readStream.SetLength(0);
				ProcessStartInfo psInfo = new ProcessStartInfo();
				psInfo.FileName = utilName;
				if (arguments != null)
					psInfo.Arguments = arguments;
				psInfo.CreateNoWindow = true;
				// Output feeds the record parser, and input carries the account data.
				psInfo.RedirectStandardOutput = true;
				psInfo.RedirectStandardInput = true;
				psInfo.UseShellExecute = false;
				m_workProcess = Process.Start(psInfo);

				// Created unsignalled. The Exited handler sets it, and WaitForTerminate sets it
				// early to stop the background reader.
				m_waitEvent = new ManualResetEvent(false);
				m_workProcess.Exited += new EventHandler(m_workProcess_Exited);
				m_workProcess.EnableRaisingEvents = true;
				// The outer task is opened before the reader starts, so the utility's tasks nest in it.
				MailTask.NewTask(TaskName);
				m_readThread = new Thread(new ThreadStart(readStreamProc));
				m_readThread.Start();

				// The line is flushed, but standard input is left open.
				if (InputInfo != null) {
					m_workProcess.StandardInput.WriteLine(InputInfo);
					m_workProcess.StandardInput.Flush();
				}
			}
			catch(Exception ex)
			{
				throw new BUFatalException(
					String.Format(
						"Cannot start utility '{0}' [{1}]!",
						utilName,
						ex.Message
					),
					ex
				);
			}
		}

		/// <summary>
		/// Runs first on the background thread and later on the waiting caller's thread. Each pass
		/// starts one 4096-byte asynchronous read and waits for either the read or the exit event.
		/// WaitAny returns the lower index when both are signalled, so a finished read is handled
		/// before the exit signal.
		/// </summary>
		private static void readStreamProc()
		{
			try 
			{
				byte[] readBuffer = new byte[4096];
				while (true)
				{
					IAsyncResult aResult =
						m_workProcess.StandardOutput.BaseStream.BeginRead(readBuffer, 0, readBuffer.Length, null, null);
					int handleResult = WaitHandle.WaitAny(
						new WaitHandle[] { aResult.AsyncWaitHandle, m_waitEvent }
					);
					switch (handleResult)
					{
						case 0:
						{
							int sizeRead = m_workProcess.StandardOutput.BaseStream.EndRead(aResult);
							if (sizeRead > 0)
							{
								m_readStream.Write(readBuffer, 0, sizeRead);
								parseReadData();
								continue;
							}
							else if (m_waitEvent.WaitOne(0, false))
								return;
							// Zero bytes while the exit event is still clear: break leaves only
							// the switch, so the loop starts another read.
							break;
						}
						case 1:
						{
							// EndRead blocks until the pending read finishes, so the chunk already
							// requested is still stored. The background reader returns then; the
							// caller's thread reads on to the end of the output.
							int sizeRead = m_workProcess.StandardOutput.BaseStream.EndRead(aResult);
							if (sizeRead > 0)
							{
								m_readStream.Write(readBuffer, 0, sizeRead);
								parseReadData();
								// Compared by reference with the field, which WaitForTerminate
								// sets to null before its own call, so only the background thread
								// matches.
								if (Thread.CurrentThread != m_readThread)
									continue;
							}
							return;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, parsing included, ends this reader.
				riseOnReadingStreamError(ex);
			}
		}

		/// <summary>
		/// Returns before marking failure when no handler is subscribed. Otherwise it kills the
		/// utility if it is still running and invokes each handler in turn. An exception from one
		/// handler is swallowed so the rest still run.
		/// </summary>
		private static void riseOnReadingStreamError(Exception ex)
		{
			if (s_onReadingStreamError == null)
				return;
			s_readingStreamFailed = true;
			if (m_workProcess != null && !m_workProcess.HasExited)
				m_workProcess.Kill();
			foreach (ErrorEventHandler ev in s_onReadingStreamError.GetInvocationList())
			{
				try
				{
					ev(ex);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Raised on a thread-pool thread. The lock and the null check cover the case where
		/// WaitForTerminate has already closed and cleared the event.
		/// </summary>
		private static void m_workProcess_Exited(object sender, EventArgs e)
		{
			lock (syncObject)
			{
				if (m_waitEvent != null)
					m_waitEvent.Set();
			}
		}

		/// <summary>
		/// Splits buffered output into records, each ended by the bytes 0x0A, the separator byte,
		/// 0x0D. For example, Step:Copying followed by 0x0A 0x2E 0x0D gives the record
		/// "Step:Copying" after UTF-8 decoding and Trim, which sets MailTask.Step to "Copying". The
		/// next record starts at the 0x0D, which Trim removes.
		/// </summary>
		private static void parseReadData()
		{
			// Position equals the number of buffered bytes, since every write appends at the end
			// and each reset leaves the stream empty.
			int len = (int)m_readStream.Position;

			if (len > 0) {
				byte[] array = m_readStream.GetBuffer();
				int lastpos = 0;
				// Limiting i to 1..len-2 keeps both neighbours inside the data. A separator in the
				// last two bytes waits for the next chunk.
				for (int i = 1; i < len - 1; ++i)
				{
					if (array[i] == m_separator[0] && array[i + 1] == 0x0D && array[i - 1] == 0x0A)
					{
						string log = Encoding.UTF8.GetString(array, lastpos, i - lastpos).Trim();
						// Each recognised prefix is stripped before dispatch; a record with no
						// known prefix is logged whole.
						if (isKey(ref log, ProgressTypes.TaskStart))
							MailTask.NewTask(log);
						else if (isKey(ref log, ProgressTypes.TaskEnd))
							MailTask.EndCurrentTask();
						else if (isKey(ref log, ProgressTypes.Error))
							MailTask.AddError("Mail content restoration error: " + log, null);
						else if (isKey(ref log, ProgressTypes.Warning))
							MailTask.AddWarning(log, null);
						else if (isKey(ref log, ProgressTypes.LogError))
							MailTask.AddLog(log, null);
						else if (isKey(ref log, ProgressTypes.Step))
							MailTask.Step = log;
						else
							MailTask.AddLog(log, null);
						lastpos = i + 1;
					}
				}
				// Moves the unterminated tail to the start of the buffer so the next chunk appends
				// after it. With no complete record, the buffer is left as it is.
				if (lastpos > 0)
				{
					m_readStream.SetLength(0);
					m_readStream.Write(array, lastpos, len - lastpos);
				}
			}
		}

		/// <summary>
		/// Matches the enum member name plus a colon, for example "TaskEnd:". On a match, data is
		/// replaced by the text after the prefix; otherwise data is unchanged.
		/// </summary>
		private static bool isKey(ref string data, ProgressTypes progressType)
		{
			string key = progressType.ToString() + ':';
			if (data.StartsWith(key))
			{
				data = data.Substring(key.Length);
				return true;
			}
			return false;
		}
		#endregion

		#region Private Data
		private static string m_workDirectory = null;
		private static readonly object m_syncObject = new object();
		/// <summary>
		/// Shared by both readers, which never overlap, because WaitForTerminate joins the
		/// background thread before reading itself.
		/// </summary>
		private static MemoryStream m_readStream = new MemoryStream();
		/// <summary>
		/// Only the first byte is used as the record marker.
		/// </summary>
		private static byte[] m_separator = { 0x2E };
		#endregion

		#region Private Fields
		private static Process m_workProcess;
		private static ManualResetEvent m_waitEvent;
		private static Thread m_readThread;
		#endregion

		#region Enums
		/// <summary>
		/// Member names double as record prefixes through isKey, so renaming one changes which
		/// output lines are recognised.
		/// </summary>
		public enum ProgressTypes
		{
			TaskStart,
			TaskEnd,
			Step,
			Error,
			Warning,
			LogError
		}
		#endregion

		#region Classes
		/// <summary>
		/// Holds an error or warning collected while no sink is attached, until playProgress shows
		/// it.
		/// </summary>
		public class Message
		{
			public string Text;
			public string Details;

			public Message(string text, string details)
			{
				Text = text;
				Details = details;
			}
		}

		/// <summary>
		/// Keeps a static stack of open tasks linked through m_parent, with m_currentTask on top,
		/// and mirrors it into the static progress sink when one is set.
		/// </summary>
		class MailTask
		{
			private static object syncObject = new object();
			private ArrayList m_errors = new ArrayList();
			private ArrayList m_warnings = new ArrayList();
			private static MailTask m_currentTask;
			private string m_name;
			private MailTask m_parent;
			private ITask m_task;
			private static ITaskProgress m_taskProgress;
			private static string m_step;

			/// <summary>
			/// Pushes itself as the current task; callers go through NewTask, which holds the lock.
			/// </summary>
			protected MailTask(string name)
			{
				if (name == null)
				{
					throw new ArgumentNullException("name");
				}
				m_name = name;
				m_parent = m_currentTask;
				m_currentTask = this;
				if (m_taskProgress != null) {
					m_task = m_taskProgress.startTask(name);
				}
			}

			public static MailTask NewTask(string Name)
			{
				lock (syncObject)
				{
					return new MailTask(Name);
				}
			}

			public static void EndCurrentTask()
			{
				lock (syncObject)
				{
					if (m_currentTask != null)
						m_currentTask.EndTask();
				}
			}

			/// <summary>
			/// Pops this task and hands its collected errors and warnings to the parent. The
			/// outermost task's messages go nowhere when it ends.
			/// </summary>
			protected void EndTask()
			{
				m_currentTask = m_parent;
				if (m_task != null)
					m_task.Dispose();
				if (m_parent != null) {
					m_parent.AssignErrors(m_errors, m_warnings);
				}
			}

			protected void AssignErrors(ArrayList errors, ArrayList warnings) {
				if (errors != null) {
					m_errors.AddRange(errors);
				}
				if (warnings != null) {
					m_warnings.AddRange(warnings);
				}
			}

			public string Name
			{
				get { return m_name; }
			}

			protected void AddErrorMessage(string Text, string Details)
			{
				// With a sink, the message goes out at once. Without one, it waits in this task
				// until a sink is attached or passes to the parent when the task ends.
				if (m_taskProgress != null) {
					m_taskProgress.showError(Text, Details);
				} else {
					m_errors.Add(new Message(Text, Details));
				}
			}

			protected void AddWarningMessage(string Text, string Details)
			{
				if (m_taskProgress != null) {
					m_taskProgress.showWarning(Text, Details);
				} else {
					m_warnings.Add(new Message(Text, Details));
				}
			}

			public static void AddError(string Text, string Details)
			{
				lock (syncObject)
				{
					if (m_currentTask != null)
						m_currentTask.AddErrorMessage(Text, Details);
				}
			}

			/// <summary>
			/// Log lines need a sink and are dropped without one.
			/// </summary>
			public static void AddLog(string Text, string Details)
			{
				lock (syncObject)
				{
					if (m_taskProgress != null) {
						m_taskProgress.addLog(Text);
						if (Details != null)
							m_taskProgress.addLog(Details);
					}
				}
			}

			public static void AddWarning(string Text, string Details)
			{
				lock (syncObject)
				{
					if (m_currentTask != null)
						m_currentTask.AddWarningMessage(Text, Details);
				}
			}

			protected void SetStep(string step)
			{
				if (m_task != null)
					m_task.addLog(step);
			}

			public static string Step
			{
				get
				{
					return m_step;
				}
				set
				{
					// Stored outside the lock, even when null. Only a non-null step is logged,
					// once to the current task's progress entry and once to the sink.
					m_step = value;
					if (value != null)
					{
						lock (syncObject)
						{
							if (m_currentTask != null)
								m_currentTask.SetStep(value);
							if (m_taskProgress != null)
								m_taskProgress.addLog(value);
						}
					}
				}
			}

			internal static ITaskProgress TaskProgress
			{
				get { return m_taskProgress; }
				set
				{
					// Switching sinks disposes the progress entries of the whole open chain, then
					// restarts them in the new sink from the outermost task down.
					if (m_taskProgress != value)
					{
						lock (syncObject)
						{
							if (m_taskProgress != null && m_currentTask != null)
								m_currentTask.eraseProgress(m_taskProgress);
							m_taskProgress = value;
							if (value != null && m_taskProgress != null && m_currentTask != null)
								m_currentTask.playProgress(m_taskProgress);
						}
					}
				}
			}

			private void eraseProgress(ITaskProgress taskProgress)
			{
				if (m_task != null) {
					m_task.Dispose();
					m_task = null;
				}
				if (taskProgress != null && m_parent != null) {
					m_parent.eraseProgress(taskProgress);
				}
			}

			private void playProgress(ITaskProgress taskProgress)
			{
				if (m_parent != null) {
					m_parent.playProgress(taskProgress);
				}
				// Parents are replayed first so each task starts inside its parent. Buffered
				// messages are shown once and then cleared.
				m_task = taskProgress.startTask(this.Name);
				foreach (Message msg in m_errors) {
					taskProgress.showError(msg.Text, msg.Details);
				}
				m_errors.Clear();
				foreach (Message msg in m_warnings) {
					taskProgress.showWarning(msg.Text, msg.Details);
				}
				m_warnings.Clear();
			}

			public static void CloseAllTask()
			{
				lock (syncObject)
				{
					// EndTask moves m_currentTask to the parent, so the loop stops after the
					// outermost task is closed.
					while (m_currentTask != null)
						m_currentTask.EndTask();
				}
			}
		}
		#endregion
	}
}
