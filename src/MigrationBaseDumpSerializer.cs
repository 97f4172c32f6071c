/*
 * Writes a MigrationDump to a file whose path each subclass supplies; the conflicts variant names
 * it dump.xml inside the session directory taken from the dump parameters.
 */
using System.IO;
using psadumpschema;

namespace psadumpagent
{
    public abstract class MigrationBaseDumpSerializer
    {
        MigrationDump m_dump;
        protected DumpParams m_dumpParams;

        public MigrationBaseDumpSerializer(MigrationDump dump, DumpParams dumpParams)
        {
            m_dump = dump;
            m_dumpParams = dumpParams;
        }

        public abstract string MainDumpFileName
        {
            get;
        }

        public void Serialize()
        {
            // FileMode.Create truncates any existing file at that path, and the using block closes
            // the stream even if SerializeToStream throws.
            using (FileStream file = new FileStream(MainDumpFileName, FileMode.Create, FileAccess.Write))
            {
                m_dump.SerializeToStream(file);
            }
        }
    }

    public class ForConflictsDumpSerializer : MigrationBaseDumpSerializer
    {
        public ForConflictsDumpSerializer(MigrationDump dump, DumpParams dumpParams)
            :base(dump, dumpParams)
        {
        }

        public static string DumpName { get { return "dump.xml"; } }

        public override string MainDumpFileName
        {
            get { return Path.Combine(m_dumpParams.m_sessionPath, DumpName); }
        }
    }
}
