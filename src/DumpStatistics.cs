/*
 * Keeps running dump totals for virtual hosts, databases and mail. Each Add call raises its
 * category's count by one and adds the dumped size and the on-filesystem size to that category's
 * sums. Only these methods can change the values, since the setters are private.
 */
namespace psadumpagent
{
    public class DumpStatistics
    {
        public long VhostDumpsCount { get; private set; }
        public long VhostSizeOnFS { get; private set; }
        public long VhostSizeDumped { get; private set; }

        public long DbDumpsCount { get; private set; }
        public long DbSizeOnFS { get; private set; }
        public long DbSizeDumped { get; private set; }

        public long MailDumpsCount { get; private set; }
        public long MailSizeOnFS { get; private set; }
        public long MailSizeDumped { get; private set; }

        /// <summary>
        /// The dumped size comes first and the filesystem size second. For example, (100, 250)
        /// raises VhostSizeDumped by 100 and VhostSizeOnFS by 250.
        /// </summary>
        public void AddVhostStatistics(long dumpedVhostSize, long vhostSize)
        {
            ++VhostDumpsCount;
            VhostSizeDumped += dumpedVhostSize;
            VhostSizeOnFS += vhostSize;
        }

        public void AddDbStatistics(long dumpedDbSize, long dbSize)
        {
            ++DbDumpsCount;
            DbSizeDumped += dumpedDbSize;
            DbSizeOnFS += dbSize;
        }

        public void AddMailStatistics(long dumpedMailSize, long mailSize)
        {
            ++MailDumpsCount;
            MailSizeDumped += dumpedMailSize;
            MailSizeOnFS += mailSize;
        }
    }
}
