namespace psabackupcommon
{
    public class ExecUtils
    {
        /// <summary>
        /// What a finished external utility left: its exit code and its output.
        /// </summary>
        public class ExecResult
        {
            private int m_exitCode;
            private string m_outputString;

            public ExecResult(int exitCode, string outputString)
            {
                m_exitCode = exitCode;
                m_outputString = outputString;
            }

            public int ExitCode { get { return m_exitCode; } }
            public string OutputString { get { return m_outputString; } }
        }
    }
}
