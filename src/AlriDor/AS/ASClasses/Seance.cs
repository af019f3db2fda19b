using System;

namespace AlriDor.AS.ASClasses
{
    /// <summary>
    /// One client session registered with the application server (AsLoggerService): who connected
    /// from where, when, and the check value and Guid that identify the session afterwards.
    /// </summary>
    public class Seance
    {
        /// <summary>The process of the application server that registered the session.</summary>
        public int ProcessId { get; set; }

        public string MachineName { get; set; }

        /// <summary>The process id of the client on its machine.</summary>
        public int MachineProcId { get; set; }

        public string UserName { get; set; }

        public string DbConnectName { get; set; }

        public DateTime StartSession { get; set; }

        /// <summary>Moved forward by every successful credential check.</summary>
        public DateTime LastActivity { get; set; }

        /// <summary>The check value the client sent at log-in (AsLoggerService.GetControllCheck).</summary>
        public string ControllCheckFromUser { get; set; }

        public Guid UserGuid { get; set; }
    }
}
