/*
 * Collects the exceptions recorded against one dump object in per-severity lists and ranks the
 * severities. Status gives the highest severity that has at least one entry. GetMaxStatus takes
 * the maximum of that over a collection of objects.
 */
using System;
using System.Collections.Generic;

namespace psadumpagent
{
    public class DumpStatusErrors
    {
        public string objectName;
        public string objectType;
        /// <summary>
        /// The numeric values set the order Success &lt; Info &lt; Warning &lt; Error, and
        /// comparisons below depend on it.
        /// </summary>
        public enum StatusCode : byte { Success = 0, Info = 10, Warning = 20, Error = 30 };

        /// <summary>
        /// These return the live lists, so adding to them records an event.
        /// </summary>
        public List<Exception> errors { get { return m_events[StatusCode.Error]; } }
        public List<Exception> warnings { get { return m_events[StatusCode.Warning]; } }
        public List<Exception> infos { get { return m_events[StatusCode.Info]; } }

        public bool hasEvents
        {
            get
            {
                foreach (List<Exception> o in m_events.Values)
                {
                    if (o.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private StatusCode Status
        {
            get
            {
                StatusCode status = StatusCode.Success;
                // Enum.GetValues yields values in ascending numeric order. Success has no list, so
                // ContainsKey skips it. For example, with one info and one warning, status rises
                // to Info, then to Warning, and the empty Error list leaves it there.
                foreach (StatusCode sc in Enum.GetValues(typeof(StatusCode)))
                {
                    if (status < sc && m_events.ContainsKey(sc) && m_events[sc].Count > 0)
                    {
                        status = sc;
                    }
                }
                return status;
            }
        }

        /// <summary>
        /// An empty collection gives Success. A null collection throws when the foreach starts.
        /// </summary>
        public static StatusCode GetMaxStatus(IList<DumpStatusErrors> dumpStatuses)
        {
            StatusCode status = StatusCode.Success;
            foreach (DumpStatusErrors ds in dumpStatuses)
            {
                if (status < ds.Status)
                {
                    status = ds.Status;
                }
            }
            return status;
        }

        /// <summary>
        /// There are exactly three keys. Success never has a list, so hasEvents and Status only
        /// look at these.
        /// </summary>
        private Dictionary<StatusCode, List<Exception>> m_events =
            new Dictionary<StatusCode, List<Exception>>()
            {
                {StatusCode.Error, new List<Exception>()},
                {StatusCode.Warning, new List<Exception>()},
                {StatusCode.Info, new List<Exception>()}
            };
    }
}
