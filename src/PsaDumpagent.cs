/*
 * Abstract base for dump agents. It holds the dump environment and the file-name structure
 * creator, both required to be non-null, and exposes them to subclasses. Subclasses implement the
 * dumping of the admin, resellers, clients, domains and server settings, plus domain suspension.
 */
#region Using directives
using System;
using System.Xml.Serialization;
using PsaFactory;
using psadumpschema;
#endregion

namespace psadumpagent
{
    	public abstract class PsaDumpagent 
	{
		private DumpEnv m_dumpEnv;

        private psadumpschema.FileNameStructureCreator m_fsCreator;
		
		public PsaDumpagent(DumpEnv dumpEnv
			, psadumpschema.FileNameStructureCreator fsCreator
			)
		{
			if (null == dumpEnv)
				throw new ArgumentNullException("dumpEnv");
			
			if (null == fsCreator)
				throw new ArgumentNullException("fsCreator");
			
			m_dumpEnv = dumpEnv;
			m_fsCreator = fsCreator;

		}
				
		public abstract string getDumpVersion();

		/// <summary>
		/// Reads the database straight from the stored environment, so it reflects whatever that
		/// environment currently holds.
		/// </summary>
		public PSASQLDatabase Db
		{
			get
			{
				return m_dumpEnv.db;
			}
		}

        public DumpEnv DumpEnv
        {
            get
            {
                return m_dumpEnv;
            }
        }

        public psadumpschema.FileNameStructureCreator FsCreator
        {
            get
            {
                return m_fsCreator;
            }
        }

        public abstract string getDumpFormat();

        /// <summary>
        /// Returns a fixed name unless a subclass overrides it.
        /// </summary>
        public virtual string getAgentName()
		{
			return "Plesk";
		}
		
		/// <summary>
		/// Each call builds a new ContentBuilder over the same environment and creator.
		/// </summary>
		public ContentBuilder CreateContentBuilder()
		{
			return new ContentBuilder(this.DumpEnv, FsCreator);
		}
		
        public abstract void dumpAdmin(Admin admin);		
        public abstract Reseller[] dumpResellers( string[] resellerLogins );
        public abstract Client[] dumpClients( string[] clientLogins );
        public abstract Domain[] dumpDomains( string[] domainNames, IDomainOwner schemaOwner );
        public abstract void dumpServerSettings( MigrationDump dump );
        public abstract void WaitForMailContentSave();
        public abstract void suspendDomain( string domainName );
        public abstract void unsuspendDomain();

	}
}
