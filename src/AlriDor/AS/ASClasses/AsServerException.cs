using System;
using System.Diagnostics;
using System.Text;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// A server-side fault report. Constructing it writes the message, the exception chain and the
    /// stack trace to the event log (EventLogWorker); callers create it for that side effect and
    /// never throw it.
    /// </summary>
    public class AsServerException : Exception
    {
        private readonly string _stackTrace;

        public AsServerException(Exception ex)
            : this(ex, EventLogEntryType.Error)
        {
        }

        public AsServerException(Exception ex, EventLogEntryType type)
            : this(ex?.Message, ex, ex?.StackTrace, type)
        {
        }

        public AsServerException(string message, Exception ex, string stackTrace, EventLogEntryType type)
            : base(message, ex)
        {
            this._stackTrace = stackTrace;
            this.EntryType = type;

            EventLogWorker.PutToLog(this.GetLogText(), type);
        }

        public EventLogEntryType EntryType { get; }

        /// <summary>The stack trace handed in, which is the one of the reported exception.</summary>
        public override string StackTrace
        {
            get { return this._stackTrace ?? base.StackTrace; }
        }

        /// <summary>
        /// The text of the event-log entry: the message, each inner exception as "type: message"
        /// when it says more than the message, and the stack trace.
        /// </summary>
        public string GetLogText()
        {
            StringBuilder text = new StringBuilder(this.Message ?? String.Empty);

            for (Exception ex = this.InnerException; ex != null; ex = ex.InnerException)
            {
                if (ex == this.InnerException && ex.Message == this.Message)
                {
                    text.Append(" (").Append(ex.GetType().FullName).Append(')');
                    continue;
                }

                text.Append(Environment.NewLine).Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
            }

            if (!String.IsNullOrWhiteSpace(this._stackTrace))
            {
                text.Append(Environment.NewLine).Append("StackTrace: ").Append(this._stackTrace.Trim());
            }

            return text.ToString();
        }
    }
}
