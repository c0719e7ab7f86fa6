// Stand-in for System.Diagnostics.Eventing.Reader's EventLogReader, which Mono lacks: written from
// its callers. It reads a log of the host folder (see HostLog) oldest record first, by EventRecordID.
// Of the XPath query language it knows what the callers ask: "*[System]" reads every record, and
// EventID=N terms (joined by "or") keep the records with those ids.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogReader : IDisposable
    {
        private static readonly Regex Known = new Regex(@"^\*(\[System(\[\(?EventID=\d+(orEventID=\d+)*\)?\])?\])?$");
        private readonly List<EventRecord> records;
        private int next;

        /// <summary>
        /// Throws EventLogNotFoundException where the log does not exist, and EventLogException for a
        /// query the stand-in can't answer.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            var q = Regex.Replace(eventQuery.Query ?? "*", @"\s+", "");
            if (!Known.IsMatch(q))
                throw new EventLogException("The specified query is invalid: " + eventQuery.Query);
            var ids = new HashSet<int>(Regex.Matches(q, @"EventID=(\d+)").Cast<Match>()
                .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
            records = HostLog.Load(eventQuery.Path).Select(e => new EventRecord(e))
                .Where(r => ids.Count == 0 || (r.EventId.HasValue && ids.Contains(r.EventId.Value)))
                .OrderBy(r => r.RecordNumber ?? 0).ToList();
        }

        /// <summary>How many records Windows fetches at a time; the stand-in holds the whole log.</summary>
        public int BatchSize { get; set; }

        /// <summary>The next record, or null after the last.</summary>
        public EventRecord ReadEvent()
        {
            return next < records.Count ? records[next++] : null;
        }

        public void Dispose() { }
    }
}
