/*
 * Backs up one MS-SQL database to a local file and adds that file to the dump content. The outer
 * doDump gets a temporary file name and calls the inner doDump, which picks a format from the dump
 * parameters and from whether the server is local. It then makes either a SQL script, a native
 * BACKUP written directly to the file, or a native BACKUP written on a remote server and copied
 * back through a network share. The server parameter dictionary supplies the share and directory
 * settings for the remote case, which are read through getParameterValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using psadumpschema;
using psadumpschema.Types;
using System.IO;
using psacommon;
using System.Data.SqlClient;
using psabackupcommon;

namespace psadumpagent
{
  /// <summary>
  /// Provider for MS-SQL databases
  /// </summary>
  public class MsSqlDatabaseProvider : DatabaseProvider
  {
    public override DatabaseType Type { get { return DatabaseType.MsSql; } }

    /// <summary>
    /// Failures are logged and not rethrown, so one failed database does not stop the caller.
    /// </summary>
    protected override void doDump(PsaDumpagent dumpAgent, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string saveDbPath)
    {
      SqlUtils.PrepareMsSqlHostName(dbserver.host);
      string backupFileName = CommonEnv.GetTempFileName();
      try
      {
        CidType backupFileType = doDump(dumpAgent.DumpEnv, database, dbserver, dbServerParameters, backupFileName);
        ContentBuilder cb = dumpAgent.CreateContentBuilder();
        cb.AddFileToContent(database, backupFileType, backupFileName, database, backupFileType.ToString());
      }
      catch (Exception e)
      {
        // The debug entry gets the full exception text and the warning gets only the message.
        dumpAgent.DumpEnv.addDebug(string.Format("Unable to backup database content. Database {0}. Db server {1}:{2}", database.name, dbserver.host, dbserver.port), e.ToString());
        dumpAgent.DumpEnv.addWarning(string.Format("Unable to backup database content. Database {0}. Db server {1}:{2}", database.name, dbserver.host, dbserver.port), e.Message);
      }
      finally
      {
        // The temporary file is always removed from its temp location: it is deleted, or it is
        // moved into saveDbPath under the database name. Errors here are only passed to
        // ignoreException.
        try
        {
          if (string.IsNullOrEmpty(saveDbPath))
          {
            File.Delete(backupFileName);
          }
          else
          {
            File.Move(backupFileName, Path.Combine(saveDbPath, database.name));
          }
        }
        catch (Exception e)
        {
          dumpAgent.DumpEnv.ignoreException(e);
        }
      }
    }

    /// <summary>
    /// Returns the content type of whatever the file now holds, so the caller can label it as
    /// script or native.
    /// </summary>
    protected override CidType doDump(DumpEnv env, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, string backupFileName)
    {
      string hostName = SqlUtils.PrepareMsSqlHostName(dbserver.host);
      DumpParams dumpParams = env.Params;
      // A script dump is possible only when the server is on this host, so the remote case fails
      // here before any connection is opened.
      if (dumpParams.m_msSqlDumpFormat == DumpMsSqlFormat.SqlScript && !SqlUtils.IsLocalhostMSSQL(hostName))
      {
        throw new InformationalException("Unable to back up MS-SQL database '" + database.name +
                                         "'. Zalnotor does not support backing up MS-SQL databases located on a remote server. Only Zalnotor configuration for this database will be backed up.");
      }

      using (SqlConnection con = openSqlConnection(env, database, dbserver, hostName))
      {
        // The && binds tighter than ||, so this means SqlScript, or NativeOnlyLocal on a remote
        // server. SqlScript reaching this point is always local because of the earlier check.
        if (dumpParams.m_msSqlDumpFormat == DumpMsSqlFormat.SqlScript || dumpParams.m_msSqlDumpFormat == DumpMsSqlFormat.NativeOnlyLocal && !SqlUtils.IsLocalhostMSSQL(hostName))
        {
          doScriptDump(env, con, backupFileName);
          return CidType.MsSqlScript;
        }
        else if (dumpParams.m_msSqlDumpFormat == DumpMsSqlFormat.NativeIfPossible && !SqlUtils.IsLocalhostMSSQL(hostName) && !isNetworkShareDefined(dbServerParameters))
        {
          env.addDebug("Unable to create the native MS SQL database dump: MS SQL server backup settings are not defined. Try to create SQL-script dump.");
          doScriptDump(env, con, backupFileName);
          return CidType.MsSqlScript;
        }
        else if (SqlUtils.IsLocalhostMSSQL(hostName))
        {
          doNativeDump(con, database.name, backupFileName);
          return CidType.MsSqlNative;
        }
        // Only remote servers reach this call. That covers NativeIfPossible with the share
        // settings defined, and any other format that the earlier branches did not match.
        return doRemoteNativeDump(env, con, database.name, backupFileName, dbServerParameters);
      }
    }

    private void doScriptDump(DumpEnv env, SqlConnection con, string backupFileName)
    {
      try
      {
        MsSqlScriptGenerator generator = new MsSqlScriptGenerator(con, env);
        generator.GenerateDatabaseScript(backupFileName);
      }
      catch (Exception e)
      {
        StringBuilder msg = new StringBuilder("Unable to dump MS SQL database.");
        if (e is System.Runtime.InteropServices.COMException) // Check if SQL-DMO error
        {
          // These two specific COM error codes get the fixed hint about SQL DMO instead of the
          // exception message.
          if ((e as System.Runtime.InteropServices.COMException).ErrorCode == -2147165949 ||
            (e as System.Runtime.InteropServices.COMException).ErrorCode == -2147319779)
          {
            msg.Append(" Probably SQL DMO do not installed or installed too old version of SQL DMO.");
          }
          else
          {
            msg.Append(" " + e.Message);
          }
        }
        else
        {
          msg.Append(" " + e.Message);
        }
        msg.Append(" Database backup will be not included to Zalnotor backup.");
        throw new InformationalException(msg.ToString(), e);
      }
    }

    private void doNativeDump(SqlConnection con, string databaseName, string backupFileName)
    {
      // The database name and path are passed as parameters instead of being put into the SQL
      // text. The path is resolved by the SQL Server process, so it must be valid on the server's
      // machine.
      SqlCommand nativeBackupCmd = new SqlCommand("BACKUP DATABASE @databaseName TO DISK=@backupFileName", con);
      nativeBackupCmd.Parameters.AddWithValue("@databaseName", databaseName);
      nativeBackupCmd.Parameters.AddWithValue("@backupFileName", backupFileName);
      nativeBackupCmd.CommandTimeout = CommonEnv.getADOCommandTimeout();
      nativeBackupCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens an MS SQL server connection described by database server db entry.
    /// First tries credentials provided in database server db entry.
    /// In case of failure - switches to Windows integrated security. 
    /// </summary>
    /// <param name="hostName">Hostname without trailing port number</param>
    private SqlConnection openSqlConnection(DumpEnv env, Database database, DbServer dbserver, string hostName)
    {
      SqlConnection sqlConnection;
      SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();

      csb.ConnectTimeout = CommonEnv.getADOConnectionTimeout();
      csb.DataSource = hostName;
      csb.InitialCatalog = SqlUtils.escapeConString(database.name);
      csb.PersistSecurityInfo = true;
      csb.ApplicationName = "Zalnotor backup";

      try
      {
        // Any exception in this block falls through to integrated security. That includes errors
        // while reading the admin name or the password.
        csb.UserID = SqlUtils.escapeConString(dbserver.dbAdmin.name);
        csb.Password = SqlUtils.escapeConString(getRealDbServerPassword(dbserver));
        sqlConnection = new SqlConnection(csb.ToString());
        sqlConnection.Open();
      }
      catch
      {
        // The fallback keeps the timeout, data source, catalog and application name, and swaps
        // only the credentials. If this second Open also fails, its exception reaches the caller.
        csb.Remove("User ID");
        csb.Remove("Password");
        csb.IntegratedSecurity = true;
        sqlConnection = new SqlConnection(csb.ToString());
        sqlConnection.Open();
      }

      return sqlConnection;
    }

    private CidType doRemoteNativeDump(DumpEnv env, SqlConnection con, string databaseName, string backupFileName, Dictionary<string, string> dbServerParameters)
    {
      RemoteWinConnection networkConnection = null;
      try
      {
        // If the share cannot be connected, the method falls back to a script dump instead of
        // failing.
        networkConnection = openNetworkShareConnection(dbServerParameters);
      }
      catch (Exception e)
      {
        string networkPath = getParameterValue("db_server_network_backup_dir", dbServerParameters);
        env.addDebug(string.Format("Unable to connect to {0} to make native MS SQL database dump. Make sure you have MS SQL server backup settings configured properly "
                                   + "at the server settings page. Try to create SQL-script dump.", networkPath), e.Message);
        env.addInfo(string.Format("Currently there is no ability to make the native MS SQL dump of database '{0}'. The SQL-script dump will be created. Contact your hosting provider"
                                   + " to get the ability to make native dumps.", databaseName)); 
        doScriptDump(env, con, backupFileName);
        return CidType.MsSqlScript;
      }

      using (networkConnection)
      {
        // The server writes to its local temp directory, and the agent reads the same file name
        // through the network share. For example, with a temp directory of D:\bak and a share of
        // \\host\bak, the server writes D:\bak\x.y and the agent copies \\host\bak\x.y. This works
        // only if both settings point at the same folder.
        string remoteFileName = Path.Combine(getParameterValue("db_server_temp_backup_dir", dbServerParameters), Path.GetRandomFileName());
        string remoteLocalFilePath = Path.Combine(getParameterValue("db_server_network_backup_dir", dbServerParameters), Path.GetFileName(remoteFileName));
        try
        {
          doNativeDump(con, databaseName, remoteFileName);
          // The copy overwrites the temporary file that the outer doDump created.
          File.Copy(remoteLocalFilePath, backupFileName, true);
          return CidType.MsSqlNative;
        }
        finally
        {
            // The remote copy is deleted whether the backup or the copy succeeded or not. A failed
            // delete is only logged.
            try
            {
                File.Delete(remoteLocalFilePath);
            }
            catch (Exception e)
            {
                env.addDebug( string.Format("Unable to delete temporary file {0}", remoteLocalFilePath), e.Message) ;
            }
        }
      }
    }

    public RemoteWinConnection openNetworkShareConnection(Dictionary<string, string> dbServerParameters)
    {
      // The host to authenticate against is derived from the share path. The stored password is
      // decrypted before use.
      string hostname = RemoteWinConnection.GetHostName(getParameterValue("db_server_network_backup_dir", dbServerParameters));
      string username = getParameterValue("db_server_network_backup_usr", dbServerParameters);
      string password = PsaFactory.Psafactory.psa.DecryptPassword(getParameterValue("db_server_network_backup_pwd", dbServerParameters));

      RemoteWinConnection conn = new RemoteWinConnection();
      conn.ConnectToNetworkResource(hostname, new RemoteWinConnection.ConnectionParameters(username, password));
      return conn;
    }

    /// <summary>
    /// True only when the share path, user, password and server temp directory are all present and
    /// non-empty.
    /// </summary>
    public bool isNetworkShareDefined(Dictionary<string, string> dbServerParameters)
    {
      return (!string.IsNullOrEmpty(getParameterValue("db_server_network_backup_dir", dbServerParameters)) &&
      !string.IsNullOrEmpty(getParameterValue("db_server_network_backup_pwd", dbServerParameters))  &&
      !string.IsNullOrEmpty(getParameterValue("db_server_network_backup_usr", dbServerParameters))   &&
      !string.IsNullOrEmpty(getParameterValue("db_server_temp_backup_dir", dbServerParameters)));
    }

    /// <summary>
    /// Returns null both for a missing dictionary and for a missing key. Callers treat null the
    /// same as an empty setting.
    /// </summary>
    public string getParameterValue(string name, Dictionary<string, string> dbServerParameters)
    {
        if (dbServerParameters == null)
        {
            return null;
        }
        if (!dbServerParameters.ContainsKey(name))
      {
        return null;
      }
      return dbServerParameters[name];
    }
  }
}
