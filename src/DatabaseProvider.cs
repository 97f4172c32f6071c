/*
 * Maps a database server's type to the provider that dumps databases of that type, and defines the
 * shared dump entry points. DatabaseProviders builds a static table with the MS SQL and MySQL
 * providers on the first lookup and reuses it afterwards. DatabaseProvider wraps each concrete
 * doDump call in a debug message and a profiling action scope. It also gives subclasses a helper
 * that returns the admin password, decrypting it when it is marked as encrypted.
 */
using System;
using System.Collections.Generic;

using psadumpschema;
using psabackupcommon;

namespace psadumpagent
{
    public class DatabaseProviders
    {
        /// <summary>
        /// Null until the first getDatabaseProvider call runs load. After that it is shared by all
        /// callers.
        /// </summary>
        static private Dictionary<Types.DatabaseType, DatabaseProvider>  m_providers;

        private static void load()
        {
            psabackupcommon.Logger.Logger.Debug("Loading database providers");
            // Filled before it is shared, so a concurrent first call never sees it empty.
            Dictionary<Types.DatabaseType, DatabaseProvider> providers = new Dictionary<Types.DatabaseType, DatabaseProvider>();
            providers[Types.DatabaseType.mssql] = new MsSqlDatabaseProvider();
            providers[Types.DatabaseType.mysql] = new MySqlDatabaseProvider();
            m_providers = providers;
        }

        public static DatabaseProvider getDatabaseProvider(DbServer dbserver)
        {
            if (dbserver == null)
                throw new ArgumentNullException("dbserver");
            // The type is nullable and is read through .Value below. Checking it here gives an
            // ArgumentNullException instead of an InvalidOperationException.
            if (dbserver.type == null)
                throw new ArgumentNullException("dbserver.type");

            // Concurrent first calls may each run load. Each run builds its own table, and the
            // last assignment replaces the earlier ones.
            if (m_providers == null)
                load();

            // A type with no registered provider raises BUFatalException naming the type, not a
            // KeyNotFoundException.
            if (m_providers.ContainsKey(dbserver.type.Value))
            {
                return m_providers[dbserver.type.Value];
            }
            else
            {
                throw new BUFatalException(string.Format("Provider for database of type '{0}' is not found!", dbserver.type.Value));
            }
        }
    }

    public abstract class DatabaseProvider
    {
        public abstract Types.DatabaseType Type { get; }
        /// <summary>
        /// The first overload backs dump(), and the second backs dumpToFile() and returns a content
        /// id type.
        /// </summary>
        protected abstract void doDump(PsaDumpagent dumpAgent, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string saveDbPath);
        protected abstract Types.CidType doDump(DumpEnv env, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, string backupFileName);

        public void dump(PsaDumpagent dumpAgent, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string pathToSaveDb)
        {
            dumpAgent.DumpEnv.addDebug(string.Format("Backup {0} database '{1}'", Type, database.name));
            // The profiling action is disposed when the using block ends, including when doDump
            // throws, so it spans exactly the dump.
            using (new psabackupcommon.ProfLogger.Action(psabackupcommon.ProfLogger.ActionType.HostDatabase, database.type.ToString(), database.type.ToString() + " " + database.name))
            {
                doDump(dumpAgent, database, dbserver, dbServerParameters, dumpParams, pathToSaveDb);
            }
        }

        /// <summary>
        /// dumpParams is accepted here but not passed to doDump. Subclasses only receive the backup
        /// file name.
        /// </summary>
        public void dumpToFile(DumpEnv env, Database database, DbServer dbserver, Dictionary<string, string> dbServerParameters, DumpParams dumpParams, string backupFileName)
        {
            env.addDebug(string.Format("Backup {0} database '{1}'", Type, database.name));
            using (new psabackupcommon.ProfLogger.Action(psabackupcommon.ProfLogger.ActionType.HostDatabase, database.type.ToString(), database.type.ToString() + " " + database.name))
            {
                doDump(env, database, dbserver, dbServerParameters, backupFileName);
            }
        }

        protected string getRealDbServerPassword(DbServer dbserver)
        {
            Types.Password passwd = dbserver.dbAdmin.password;
            // passwd.type is nullable, so .Value throws if it is unset. Every type other than
            // encrypted is returned exactly as stored.
            if (passwd.type.Value != Types.PasswordType.encrypted)
            {
                return passwd.Value;
            }
            else
            {
                // Decryption is delegated to the PSA factory object.
                return PsaFactory.Psafactory.psa.DecryptPassword(passwd.Value);
            }
        }
    }
}
