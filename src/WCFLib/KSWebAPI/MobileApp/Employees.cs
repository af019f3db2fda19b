/*
 * Data shapes for employee details: Employees groups Employee records under a letter. Each
 * Employee carries contact details, addresses and code-list texts, plus lists of education,
 * languages, notes and employment relationships. Fotografie pairs an employee number with a photo
 * string. The classes hold only auto-properties and no logic.
 */
using System;
using System.Collections.Generic;

namespace WCFLib.KSWebAPI.MobileApp
{
    public class Employees
    {
        public string letter { get; set; }
        /// <summary>
        /// The employees listed under letter; null until a caller assigns it.
        /// </summary>
        public List<Employee> zamci { get; set; }
    }

    public class Employee
        {
            public decimal OsCislo { get; set; }
            public string Jmeno { get; set; }        
            public string Prijmeni { get; set; }
            public DateTime DatumNastupu { get; set; }
            public string Img { get; set; }            
            public string TelefonDoPrace { get; set; }
            public string MobilDoPrace { get; set; }
            public string EmailVyplListek { get; set; }
            public string EmailDoPrace { get; set; }
            public string NalehavyPripad { get; set; }
            public string TrvaleBydliste { get; set; }
            public string PrechodneBydliste { get; set; }
            public string RodinStav_text { get; set; }
            public string KmenStr_text { get; set; }
            public string ZP_text { get; set; }


            /// <summary>
            /// These four lists stay null until assigned, since nothing here creates them.
            /// </summary>
            public List<Vzdelani> Vzdelani { get; set; }
            public List<Jazyky> Jazyky { get; set; }
            public List<Poznamky> Poznamky { get; set; }
            public List<PracPom> Pomery { get; set; }
    }

    public class Vzdelani
    {
        public string Stupen { get; set; }
        public string StupenNazev { get; set; }
        public string Obor { get; set; }
        /// <summary>
        /// Nullable, so a missing completion year stays null rather than becoming 0.
        /// </summary>
        public Int16? RokUkonc { get; set; }
        public string OborNazev { get; set; }
    }

    public class Jazyky
    {
        public string Jazyk { get; set; }
        public string Stupen { get; set; }
        public string DruhZkousky { get; set; }
    }

    public class Poznamky
    {
        public string Hlavicka { get; set; }
        public string Obsah { get; set; }
        public decimal OsCislo { get; set; }
    }

    public class Fotografie
    {
        public decimal OsCislo { get; set; }
        public string Foto { get; set; }
    }

    public class PracPom
    {
        public Int16 CisloPom { get; set; }
        public int IdPracmist { get; set; }
        public string NazPracmist { get; set; }
        public string DruhPom_text { get; set; }
        public string PovFunkce_text { get; set; }
        public string PracStr_text { get; set; }
        public string TypKal_text { get; set; }
        /// <summary>
        /// Smena and ZkDoba are nullable and may be absent, while CisloPom, IdPracmist and
        /// DatumNastupu always hold a value, defaulting to 0 or DateTime.MinValue when never set.
        /// </summary>
        public Int16? Smena { get; set; }
        public DateTime DatumNastupu { get; set; }
        public DateTime? ZkDoba { get; set; }
        public string DobaUvazku_text { get; set; }
    }

}
