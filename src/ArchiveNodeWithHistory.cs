using psadumpschema.Types;
using psadumpschema;

namespace psadumpagent
{
    /// <summary>
    /// declare method for cid suport to read cids from &lt;virtual_host owner=""&gt;
    /// </summary>
    public abstract class ArchiveNodeWithHistory : ArchiveNode
    {

        /// <summary>
        /// Returns the owner already recorded for the given path, as read from the owner attribute.
        /// </summary>
        public abstract string GetAlreadyAddedOwner( string path );
        /// <summary>
        /// Looks up the cid stored earlier for the given path.
        /// </summary>
        public abstract Cid GetCidByPath(string path);

        public ArchiveNodeWithHistory(object owner, CidType cidType, DumpEnv env, bool casheFiles, bool saveXml)
			: base(owner, cidType, env, casheFiles, saveXml)
		{
		}

		/// <summary>
		/// For child nodes that hang under an existing parent by name.
		/// </summary>
		protected ArchiveNodeWithHistory(ArchiveNode parent, string name)
			: base(parent, name)
		{
		}
        
    }
}
