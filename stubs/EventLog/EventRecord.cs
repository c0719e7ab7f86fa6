// Stand-in for System.Diagnostics.Eventing.Reader's EventRecord, which Mono lacks: written from its
// callers. One <Event> element of a log in the host folder (see HostLog); a value the element lacks
// or can't give reads as absent.
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventRecord : IDisposable
    {
        private readonly XElement xml;
        private readonly string provider;
        private readonly DateTime? created;

        internal EventRecord(XElement e)
        {
            xml = e;
            var sys = e.Element(HostLog.Ns + "System") ?? new XElement("System");
            provider = (string)sys.Elements(HostLog.Ns + "Provider").Attributes("Name").FirstOrDefault();
            int id;
            if (int.TryParse((string)sys.Element(HostLog.Ns + "EventID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) EventId = id;
            long rec;
            if (long.TryParse((string)sys.Element(HostLog.Ns + "EventRecordID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out rec)) RecordNumber = rec;
            DateTime t;
            // Windows stores the time in UTC and gives it in local time.
            if (DateTime.TryParse((string)sys.Elements(HostLog.Ns + "TimeCreated").Attributes("SystemTime").FirstOrDefault(),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                created = t.ToLocalTime();
        }

        internal int? EventId { get; private set; }
        internal long? RecordNumber { get; private set; }

        /// <summary>Throws EventLogException for a record without a readable event id.</summary>
        public int Id
        {
            get
            {
                if (!EventId.HasValue) throw new EventLogException("The record has no event id.");
                return EventId.Value;
            }
        }

        public string ProviderName { get { return provider; } }
        public long? RecordId { get { return RecordNumber; } }
        public DateTime? TimeCreated { get { return created; } }

        /// <summary>The record's own &lt;Event&gt; element.</summary>
        public string ToXml()
        {
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose() { }
    }
}
