using System;
using System.Diagnostics;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// The service's event log. Windows' event log does not exist where this runs, so the entries
    /// go to System.Diagnostics.Trace, with the entry type as the trace event type; the host
    /// decides through its trace listeners where they end up.
    /// </summary>
    public static class EventLogWorker
    {
        public static void PutToLog(string message, EventLogEntryType type)
        {
            string text = message ?? String.Empty;

            switch (type)
            {
                case EventLogEntryType.Error:
                    Trace.TraceError(text);
                    break;
                case EventLogEntryType.Warning:
                case EventLogEntryType.FailureAudit:
                    Trace.TraceWarning(text);
                    break;
                default:
                    Trace.TraceInformation(text);
                    break;
            }
        }
    }
}
