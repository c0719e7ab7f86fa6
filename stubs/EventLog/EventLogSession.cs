// Stand-in for System.Diagnostics.Eventing.Reader's EventLogSession, which Mono lacks: written from
// its callers. It tells how many records a log of the host folder (see HostLog) holds.
namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public class EventLogSession : IDisposable
    {
        /// <summary>Throws EventLogNotFoundException where the log does not exist.</summary>
        public EventLogInformation GetLogInformation(string logName, PathType pathType)
        {
            return new EventLogInformation(HostLog.Load(logName).Count);
        }

        public void Dispose() { }
    }

    public sealed class EventLogInformation
    {
        internal EventLogInformation(long records) { RecordCount = records; }

        public long? RecordCount { get; private set; }
    }
}
