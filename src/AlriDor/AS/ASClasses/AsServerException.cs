using System;
using System.Diagnostics;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// A server-side fault report. Constructing it writes the message, then the exception chain
    /// and its stack traces (Audit.GetTextMessage) to the event log (EventLogWorker); callers
    /// create it for that side effect and never throw it.
    /// </summary>
    public class AsServerException : Exception
    {
        public AsServerException(Exception ex)
            : this(ex, EventLogEntryType.Error)
        {
        }

        public AsServerException(Exception ex, EventLogEntryType type)
            : this(ex?.Message, ex, ex?.StackTrace, type)
        {
        }

        /// <param name="stackTrace">The stack trace of ex, which the log text takes from ex itself.</param>
        public AsServerException(string message, Exception ex, string stackTrace, EventLogEntryType type)
            : base(message, ex)
        {
            EventLogWorker.PutToLog(this.Message + Environment.NewLine + new Audit().GetTextMessage(ex), type);
        }
    }
}
