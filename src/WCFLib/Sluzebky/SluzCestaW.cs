using System;
using System.Collections.Generic;

namespace WCFLib.Sluzebky
{
    /// <summary>
    /// A business trip as the mobile app sends it to InsertSluzebku (read with
    /// JavaScriptSerializer). DruhDopr is a comma-separated list of transport codes, e.g.
    /// "AUV,VLAK". Token is not sent; the service fills it from the Authorization header.
    /// </summary>
    public class SluzCestaW
    {
        public string Token { get; set; }

        public string Zdroj { get; set; }
        public string Typ { get; set; }

        /// <summary>Start and end of the trip; the times of day are taken from them too.</summary>
        public DateTime DatOd { get; set; }
        public DateTime DatDo { get; set; }

        public string PocMisto { get; set; }
        public string KonMisto { get; set; }
        public string Cil { get; set; }
        /// <summary>Destination country for trips abroad, otherwise null.</summary>
        public CilZemeW CilZeme { get; set; }
        public string Ucel { get; set; }
        public string DruhDopr { get; set; }

        /// <summary>Employment number; used only when the employment may be chosen.</summary>
        public string CisloPom { get; set; }

        public string Spz { get; set; }
        public string CisloPoj { get; set; }
        public PohonnaHmotaW PohonnaHmota { get; set; }
        public decimal? SpotrebaMesto { get; set; }
        public decimal? SpotrebaMimo { get; set; }
        public decimal? PrumSpotreba { get; set; }

        public List<SpolucestujiciW> Spolucestujici { get; set; }

        /// <summary>Destination country (its code, as the country code list has it).</summary>
        public class CilZemeW
        {
            public string Zeme { get; set; }
            public string ZemeDisplay { get; set; }
        }

        /// <summary>Fuel of the vehicle, by name.</summary>
        public class PohonnaHmotaW
        {
            public int? Id { get; set; }
            public string Nazev { get; set; }
        }

        /// <summary>A fellow traveller.</summary>
        public class SpolucestujiciW
        {
            public decimal OsCislo { get; set; }
            public string Prijmeni { get; set; }
            public string Jmeno { get; set; }
        }
    }
}
