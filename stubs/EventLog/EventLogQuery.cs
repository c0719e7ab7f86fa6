// Stand-in for System.Diagnostics.Eventing.Reader's EventLogQuery, which Mono lacks: written from its
// callers. It names a log of the host folder (see HostLog) and the XPath query to read it with.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; private set; }
        internal string Query { get; private set; }
    }
}
