/*
 * Forwards log entries to a RepositoryHelper, choosing its method by log level. It applies the
 * same verbose-level thresholds as the console and file writers.
 */
using System;

using psabackupcommon.Logger;
using psadumpschema;

namespace psadumpagent
{
    public class RepositoryLogWriter : AbstractLogWriter
    {
        RepositoryHelper m_repository;
        int m_verboseLevel;

        public RepositoryLogWriter(string name, RepositoryHelper repositoryHelper, int verboseLevel) : base(name)
        {
            m_repository = repositoryHelper;
            m_verboseLevel = verboseLevel;
        }

        protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
        {
            // Unlike the console writer, no timestamp or level text is added; the level is carried
            // by the choice of repository method. Line breaks are flattened only when details is
            // non-empty.
            string m = message;
            if (details != null && details != string.Empty)
            {
                m = string.Format("{0} ( {1} )", m.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
            }

            // There is no try/catch here, so exceptions from the repository helper propagate out
            // of physicalWrite.
            switch (level)
            {
                case LogLevel.TRACE:
                    m_repository.LogTrace(m);
                    break;
                case LogLevel.DEBUG:
                    m_repository.LogDebug(m);
                    break;
                case LogLevel.ERROR:
                    m_repository.LogError(m);
                    break;
                case LogLevel.INFO:
                    m_repository.LogInfo(m);
                    break;
                case LogLevel.WARN:
                    m_repository.LogWarning(m);
                    break;
                // Levels other than the five named ones go to LogDebug. enableWrite lets them
                // through at every verbose level.
                default:
                    m_repository.LogDebug(m);
                    break;
            }
        }

        protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
        {
            // For example, verbose level 1 writes only ERROR, and level 0 writes only levels
            // outside the five named ones.
            switch (level)
            {
                case LogLevel.WARN:
                    return m_verboseLevel > 1;
                case LogLevel.INFO:
                    return m_verboseLevel > 2;
                case LogLevel.DEBUG:
                    return m_verboseLevel > 3;
                case LogLevel.TRACE:
                    return m_verboseLevel > 4;
                default:
                    return true;
                case LogLevel.ERROR:
                    return m_verboseLevel > 0;
            }
        }
    }
}
