// Stand-in for the exceptions of System.Diagnostics.Eventing.Reader, which Mono lacks: written from
// their callers. The event log stand-in throws them where Windows would.
namespace System.Diagnostics.Eventing.Reader
{
    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>The log asked for does not exist.</summary>
    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }
}
