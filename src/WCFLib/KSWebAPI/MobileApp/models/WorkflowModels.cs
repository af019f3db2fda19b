using System;
using System.Collections.Generic;

namespace WCFLib.KSWebAPI.MobileApp.models
{
    /// <summary>
    /// The states a request can be moved to, with its current phase (Faze, 0 when unknown).
    /// </summary>
    public class WorkflowStavy
    {
        public int Faze { get; set; }
        public List<WorkflowStavItem> Stavy { get; set; } = new List<WorkflowStavItem>();
    }

    /// <summary>
    /// One target state: the value to send back (Hodnota), its label and its system state.
    /// </summary>
    public class WorkflowStavItem
    {
        public string Hodnota { get; set; }
        public string Popis { get; set; }
        public string SysStav { get; set; }
    }

    /// <summary>
    /// Body of ZmenaStavu (JavaScriptSerializer): the request, its new state and the reason.
    /// IdPoz also binds from a JSON string such as "42".
    /// </summary>
    public class ZmenaStavu
    {
        public int IdPoz { get; set; }
        public string Stav { get; set; }
        public string Duvod { get; set; }
    }

    /// <summary>
    /// Data of the "request expired" error: the reference date, the last valid day, and whether
    /// that day is an exact date ("datum") or the end of a period ("obdobi").
    /// </summary>
    public class ExpiraceError
    {
        public DateTime referencniDatum { get; set; }
        public DateTime platnostDo { get; set; }
        public string obdobiPopisek { get; set; }
    }
}
