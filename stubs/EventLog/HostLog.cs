// Stand-in for the Windows event log service behind System.Diagnostics.Eventing.Reader, which Mono
// lacks: written from its callers. A log is the file STUB_HOST/<log name>.xml ('/' in the name
// written as %4, as Windows names its log files), holding what Event Viewer's "Save All Events As…
// XML" writes: an <Events> root of <Event> elements in the event schema namespace. Where STUB_HOST
// is unset or the file is missing, the log does not exist.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    internal static class HostLog
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        /// <summary>The log's events in file order, read anew on every call (STUB_HOST may change).</summary>
        internal static List<XElement> Load(string logName)
        {
            var host = Environment.GetEnvironmentVariable("STUB_HOST");
            if (string.IsNullOrEmpty(host))
                throw new EventLogNotFoundException("The " + logName + " log could not be found: STUB_HOST is not set");
            var path = Path.Combine(host, logName.Replace("/", "%4") + ".xml");
            try
            {
                return XDocument.Load(path).Root.Elements(Ns + "Event").ToList();
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) { throw new EventLogNotFoundException("The " + logName + " log could not be found: no " + path); }
            catch (XmlException e) { throw new EventLogException("The " + logName + " log is damaged: " + e.Message, e); }
        }
    }
}
