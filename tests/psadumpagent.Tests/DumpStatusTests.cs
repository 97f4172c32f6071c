/*
 * Checks how DumpStatusErrors ranks the events it holds and when it reports having any, and how
 * DumpStatistics keeps a separate count and two size sums for each kind of dump.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace psadumpagent.Tests
{
    public class DumpStatusTests
    {
        [Fact]
        public void MaxStatusIsTheWorstOverAllObjects()
        {
            DumpStatusErrors info = new DumpStatusErrors();
            info.infos.Add(new Exception("i"));
            DumpStatusErrors error = new DumpStatusErrors();
            error.errors.Add(new Exception("e"));
            DumpStatusErrors warning = new DumpStatusErrors();
            warning.warnings.Add(new Exception("w"));

            // The worst status wins whatever the list order: an errors entry outranks a warnings
            // entry, which in turn outranks an infos-only or empty one, and an empty list yields
            // Success.
            Assert.Equal(DumpStatusErrors.StatusCode.Error, DumpStatusErrors.GetMaxStatus(new List<DumpStatusErrors> { info, error, warning }));
            Assert.Equal(DumpStatusErrors.StatusCode.Warning, DumpStatusErrors.GetMaxStatus(new List<DumpStatusErrors> { warning, info, new DumpStatusErrors() }));
            Assert.Equal(DumpStatusErrors.StatusCode.Success, DumpStatusErrors.GetMaxStatus(new List<DumpStatusErrors>()));
        }

        [Fact]
        public void HasEventsOnceAnyListHoldsOne()
        {
            DumpStatusErrors status = new DumpStatusErrors();
            // A new object holds no events, and a single info is enough to flip hasEvents.
            Assert.False(status.hasEvents);
            status.infos.Add(new Exception("i"));
            Assert.True(status.hasEvents);
        }

        [Fact]
        public void StatisticsCountAndSumEachKindApart()
        {
            DumpStatistics stats = new DumpStatistics();
            stats.AddVhostStatistics(100, 250);
            stats.AddVhostStatistics(50, 80);
            stats.AddDbStatistics(7, 9);
            stats.AddMailStatistics(3, 4);
            stats.AddMailStatistics(5, 6);
            stats.AddMailStatistics(1, 1);

            // Each Add call adds one to the count, its first argument to SizeDumped and its second
            // to SizeOnFS: vhost 100 + 50 = 150 and 250 + 80 = 330; mail 3 + 5 + 1 = 9 and 4 + 6 +
            // 1 = 11.
            Assert.Equal(new long[] { 2, 150, 330 }, new[] { stats.VhostDumpsCount, stats.VhostSizeDumped, stats.VhostSizeOnFS });
            Assert.Equal(new long[] { 1, 7, 9 }, new[] { stats.DbDumpsCount, stats.DbSizeDumped, stats.DbSizeOnFS });
            Assert.Equal(new long[] { 3, 9, 11 }, new[] { stats.MailDumpsCount, stats.MailSizeDumped, stats.MailSizeOnFS });
        }
    }
}
