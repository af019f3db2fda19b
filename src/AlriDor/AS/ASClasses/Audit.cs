using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// The audit log of the service. The app setting "AuditEnabled" (true/false) switches it on,
    /// "AuditPath" names the folder of the log files. Each WriteToLogFile call appends one
    /// time-stamped line to the given file and creates its folder when it is missing.
    /// </summary>
    public class Audit
    {
        private const string EnabledSettingKey = "AuditEnabled";
        private const string PathSettingKey = "AuditPath";

        /// <summary>
        /// One lock for every Audit instance: requests run in parallel and all of them append to
        /// the same per-service file.
        /// </summary>
        private static readonly object _writeLock = new object();

        private static readonly Encoding _encoding = new UTF8Encoding(false);

        public Audit()
        {
            // A missing or unreadable value leaves auditing off.
            bool isEnabled;
            this.IsEnabled = bool.TryParse(ConfigurationManager.AppSettings[EnabledSettingKey]?.Trim(), out isEnabled) && isEnabled;

            // A relative folder is taken from the working directory, like the database file of the
            // connection string.
            this.LogPath = Funkce.AppConfiguration.GetAppSetting<string>(PathSettingKey, null)?.Trim();
        }

        public bool IsEnabled { get; }

        /// <summary>The folder of the audit files; null when none is configured.</summary>
        public string LogPath { get; }

        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss.fff INFO|ERROR message" as one line: line breaks inside the
        /// message (stack traces) become spaces. With no file the line goes to the trace through
        /// EventLogWorker. A failure to write is reported there too and never reaches the caller,
        /// so a broken audit folder does not break the request being audited.
        /// </summary>
        public void WriteToLogFile(string message, string fileWithPath, bool isError)
        {
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}",
                DateTime.Now, isError ? "ERROR" : "INFO", _ToOneLine(message));

            EventLogEntryType entryType = isError ? EventLogEntryType.Error : EventLogEntryType.Information;

            if (String.IsNullOrWhiteSpace(fileWithPath))
            {
                EventLogWorker.PutToLog(line, entryType);
                return;
            }

            try
            {
                lock (_writeLock)
                {
                    string directory = Path.GetDirectoryName(Path.GetFullPath(fileWithPath));
                    if (!String.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    File.AppendAllText(fileWithPath, line + Environment.NewLine, _encoding);
                }
            }
            catch (Exception e)
            {
                EventLogWorker.PutToLog(String.Format("Zápis do auditního souboru '{0}' se nezdařil: {1} | {2}", fileWithPath, e.Message, line), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The messages of the exception and all its inner exceptions (type: message, outermost
        /// first, joined by " ---> "), then the stack traces, innermost first.
        /// </summary>
        public string GetTextMessage(Exception e)
        {
            if (e == null)
            {
                return String.Empty;
            }

            StringBuilder text = new StringBuilder();
            StringBuilder stacks = new StringBuilder();

            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                if (text.Length > 0)
                {
                    text.Append(" ---> ");
                }
                text.Append(ex.GetType().FullName).Append(": ").Append(ex.Message);

                if (!String.IsNullOrWhiteSpace(ex.StackTrace))
                {
                    string stack = ex.StackTrace.Trim();
                    stacks.Insert(0, stacks.Length > 0 ? stack + Environment.NewLine + "--- " : stack);
                }
            }

            if (stacks.Length > 0)
            {
                text.Append(Environment.NewLine).Append("StackTrace: ").Append(stacks);
            }

            return text.ToString();
        }

        private static string _ToOneLine(string message)
        {
            if (String.IsNullOrEmpty(message))
            {
                return String.Empty;
            }

            return message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
