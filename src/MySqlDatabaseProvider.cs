/*
 * Dumps one MySQL database with the external mysqldump tool and registers the output file with the
 * dump agent's content builder, then records the database's collation and character set. On a VPS
 * whose PSA database uses MySQL, a SystemBackupEnabled config flag that is on is turned off during
 * the dump and restored afterwards. Exit code 2 causes one retry with --skip-secure-auth, and any
 * other failure raises BUException. A finally block restores the flag and deletes the temp dump or
 * moves it to the save path. Failures while reading charset and collation only produce a warning.
 * The file-based overload is not supported.
 */
#region Using directives
using System;
using System.IO;
using psabackupcommon;
using psadumpschema;
using PsaFactory;
using psacontentfile;
using System.Collections.Generic;
#endregion

namespace psadumpagent
{
    public class MySqlDatabaseProvider : DatabaseProvider
    {
        public override Types.DatabaseType Type
        {
            get { return Types.DatabaseType.mysql; }
        }

        protected override void doDump(PsaDumpagent dumpAgent, Database database, psadumpschema.DbServer dbserver, Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string saveDbPath)
		{
            string host = dbserver.host;
            string admin = dbserver.dbAdmin.name;
            string password = this.getRealDbServerPassword(dbserver);

            int port;
            // A missing or non-numeric port falls back to MySQL's default port 3306. For example,
            // "abc" gives 3306 and "3307" gives 3307.
            if (!int.TryParse(dbserver.port, out port))
                port = 3306;

            // The finally block always deletes or moves this file.
            string dumpFile = CommonEnv.GetTempFileName();
            bool backupDisabled = false;

            try
            {
                //Fix for Bug #25528: Dump process for MySQL db packed into common process
                if (Psafactory.psa.db.isMySqlProvider && Psafactory.psa.isVps)
                {
                    
                    // If reading the flag throws, enabled stays 1. The flag is then treated as on,
                    // set to 0 here and set back to 1 in finally.
                    int enabled = 1;
                    try
                    {
                        enabled = CommonEnv.getConfigDWORDParam("SystemBackupEnabled");
                    }
                    catch { }
                    if (enabled == 1)
                    {
                        // Records that this call switched the flag off, so finally restores only
                        // what was changed here.
                        backupDisabled = true;
                        CommonEnv.setConfigDWORDParam("SystemBackupEnabled", 0);
                    }
                }


                //Bug #21025: length of `cmdArgs` must not exceed 8191 character on windows platform. 
                string cmdArgs = "-Q " +
                     ExecUtils.escapeCmdArgument("-h" + host) + " " +
                     ExecUtils.escapeCmdArgument("-u" + admin) + " " +
                     ExecUtils.escapeCmdArgument("-p" + password) + " " +
                     ExecUtils.escapeCmdArgument("-P" + port) + " " +
                     "--routines" + " " +
                     ExecUtils.escapeCmdArgument("--") + " " + //encompass by quotes because value can be something like "USER1@%HOST%"
                     ExecUtils.escapeCmdArgument(database.name) + " " +
                     "> " +
                     ExecUtils.escapeCmdArgument(dumpFile);



                // The argument string ends with a '>' redirection to dumpFile, and the password
                // appears on the command line as -p. -Q quotes identifiers, --routines includes
                // stored routines, and the "--" before the database name keeps it from being read
                // as an option.
                ExecUtils.ExecResult res = dumpAgent.DumpEnv.execExtUtil(dumpAgent.DumpEnv.GetMysqlDumpBinaryPath(), cmdArgs);

				// Hot fix: bug in mysqldump utility. OUTPUT_SSL used instead of SELECT + INTO ... SELECT.
				// Work arround: use '--skip-secure-auth' option.
				if (2 == res.ExitCode) 
				{
					// Only exit code 2 triggers a retry, with the option placed first. The retry's
					// result replaces res, so its exit code is the one checked next.
					dumpAgent.DumpEnv.addDebug(
						string.Format("The mysqldump failed with error '{0}'. Try to use '--skip-secure-auth' option.", res.ExitCode),
						res.OutputString); 

					res = dumpAgent.DumpEnv.execExtUtil(dumpAgent.DumpEnv.GetMysqlDumpBinaryPath(), "--skip-secure-auth " + cmdArgs);
				}

                // Any non-zero code after the retry throws with the tool's output included. The
                // finally block still runs, and the charset step below is skipped because the
                // exception propagates.
                if (res.ExitCode != 0)
                {
                    dumpAgent.DumpEnv.addDebug(
                        string.Format("The mysqldump failed with error '{0}'", res.ExitCode),
                        res.OutputString);

                    throw new BUException(
                        string.Format("Cannot backup content of database '{0}'. The mysqldump utility has returned '{1}'.\nSTDERR: {2}",
                            database.name,
                            res.ExitCode,
                            res.OutputString));
                }

                ContentBuilder cb = dumpAgent.CreateContentBuilder();
                // Runs before finally, so the dump file is registered as sqlDumpGz content before
                // it is deleted or moved.
                cb.AddFileToContent(database, psadumpschema.Types.CidType.sqlDumpGz, dumpFile, database, "sqldump");
            }
            finally
            {
                if (backupDisabled)
                {
                    CommonEnv.setConfigDWORDParam("SystemBackupEnabled", 1);
                }
                try
                {
                    // With no save path the temp file is deleted. Otherwise it is moved into
                    // saveDbPath, named after the database with no extension. File.Move throws if
                    // that name already exists; the error goes to ignoreException and the temp
                    // file remains.
                    if (string.IsNullOrEmpty(saveDbPath))
                    {
                        File.Delete(dumpFile);
                    }
                    else
                    {
                        File.Move(dumpFile, Path.Combine(saveDbPath, database.name));
                    }
                }
                catch (Exception e)
                {
                    dumpAgent.DumpEnv.ignoreException(e);
                }
            }
            
            //Bug #21408: get charset and collation used by database.
            try
            {
                dumpAgent.DumpEnv.addDebug(
                    string.Format("Dump charset and collation of database '{0}'", database.name));

                // Opens a fresh connection with the same host, admin credentials and port as the
                // dump.
                IPSADatabase conn = Psafactory.psa.newMySqlDatabase(host, admin, password, port);
                try
                {
                    // Backticks in the name are doubled for MySQL identifier quoting, so a`b
                    // becomes `a``b`. A null name becomes empty.
                    conn.execute(string.Format("USE `{0}`", (database.name ?? string.Empty).Replace("`", "``")));

                    using (IPSARecordset dataSet = conn.query(string.Format("SHOW VARIABLES LIKE \"collation_database\"")))
                    {
                        // Column 1 is the Value column of SHOW VARIABLES. After USE, these
                        // variables report the selected database's defaults.
                        if (dataSet.next())
                            database.collation = dataSet[1];
                    }

                    using (IPSARecordset dataSet = conn.query(string.Format("SHOW VARIABLES LIKE \"character_set_database\"")))
                    {
                        if (dataSet.next())
                            database.charset = dataSet[1];
                    }
                }
                finally
                {
                    if (null != conn)
                        conn.Dispose();
                }
            }
            catch(Exception e)
            {
                // Any failure here only adds a warning, because the dump itself has already
                // succeeded.
                dumpAgent.DumpEnv.addWarning(
                    string.Format("Cannot dump collation for database '{0}'", database.name),
                    e.Message);
            }
		}
		
        /// <summary>
        /// MySQL has no file-based dump path, so dumpToFile on this provider always throws
        /// NotSupportedException.
        /// </summary>
        protected override psadumpschema.Types.CidType doDump(DumpEnv env, Database database, psadumpschema.DbServer dbserver, Dictionary<string, string> dbServerParameters, string backupFileName)
        {
            throw new NotSupportedException();
        }
    }
}
