using System;

namespace psadumpagent
{
    #region Interfaces

    public enum DumpConfigurationMode
    {
        all,
        onlyMail,
        onlyHosting,
        onlyDatabase
    }

    public enum DumpMailContentMode
    {
        /// <summary>
        /// Do not save content
        /// </summary>
        DontSave,
        
        /// <summary>
        /// Save as is!
        /// </summary>
        Native,
        
        /// <summary>
        /// Save so that maildir is storage used ONLY is source platform
        /// </summary>
        Independent,   
    }

    /// <summary>
    /// Filter for paths; the string and XML forms let a criterion be stored with the backup.
    /// </summary>
    public interface IPathCriteria
    {
        bool IsMatch(string path);
        string Description {get;}
        string StringRepresentation { get; }
        String XmlRepresentetion { get; }
    }

    /// <summary>
    /// How MS SQL databases are dumped: native backup files or SQL scripts.
    /// </summary>
    public enum DumpMsSqlFormat
    {
        Native,
        SqlScript,
        NativeOnlyLocal,
        NativeIfPossible,
    }

    public interface IDumpSerializer
    {
        void Serialize();

        string MainDumpFileName { get; }
        string ExportFileName { get; }
    }

    #endregion
    
    #region Progress Indicators

    public interface ITask : IDisposable
    {
        void addLog(String name);
    }

    /// <summary>
    /// Progress sink supplied by the caller; startTask returns a task that ends when disposed.
    /// </summary>
    public interface ITaskProgress
    {
        void addLog(String name);
        ITask startTask(String name);

        void showError(String message, String details);

        /// <summary>
        /// Return 'true' to ignore warning and continue.
        /// </summary>
        bool showWarning(String message, String details);
    }
    
    #endregion
}
