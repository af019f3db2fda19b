/*
 * Two WCF data contracts made only of properties, with no behaviour of their own. The first holds
 * two DateTime values, one decimal and a run of strings; the second holds a decimal, a bool and a
 * run of strings. Every string property has a private backing field whose setter replaces null
 * with an empty string, so an explicit null reads back as "". Value-type members get no such
 * handling and keep their type defaults. Only members marked DataMember take part in
 * serialization.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Principal;
using System.Xml.Serialization;

using AlriDor.Data;
using AlriDor.AS.ASClasses;
using AlriDor.KSDataAPI;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// Only the DataMember properties are written and read when this type is serialized; the
    /// private backing fields are never serialized themselves.
    /// </summary>
    [DataContract]
    public class PlatebniPrikazMzdovychTransakci
    {
        /// <summary>
        /// Splatnost is a DateTime with no coercion; if it is never set it keeps default(DateTime),
        /// which is DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime Splatnost { get; set; }
        /// <summary>
        /// The setter swaps null for "". The field itself starts null, so the getter can still
        /// return null if the setter never ran, for instance when the member is absent from an
        /// incoming message.
        /// </summary>
        private string _cisloBanky; [DataMember] public string CisloBanky { get { return _cisloBanky; } set { _cisloBanky = value ?? ""; } }
        private string _cisloUctu; [DataMember] public string CisloUctu { get { return _cisloUctu; } set { _cisloUctu = value ?? ""; } }
        private string _konstSymb; [DataMember] public string KonstSymb { get { return _konstSymb; } set { _konstSymb = value ?? ""; } }
        private string _varSymb; [DataMember] public string VarSymb { get { return _varSymb; } set { _varSymb = value ?? ""; } }
        private string _specSymb; [DataMember] public string SpecSymb { get { return _specSymb; } set { _specSymb = value ?? ""; } }
        /// <summary>
        /// Castka is a decimal, so it can never hold null; if it is not supplied it stays 0.
        /// </summary>
        [DataMember] public decimal Castka { get; set; }
        private string _mena; [DataMember] public string Mena { get { return _mena; } set { _mena = value ?? ""; } }
        private string _textTrans; [DataMember] public string TextTrans { get { return _textTrans; } set { _textTrans = value ?? ""; } }
        private string _suAu; [DataMember] public string SuAu { get { return _suAu; } set { _suAu = value ?? ""; } }
        /// <summary>
        /// D1 to D5 follow the same null-to-empty setter pattern as the other strings.
        /// </summary>
        private string _d1; [DataMember] public string D1 { get { return _d1; } set { _d1 = value ?? ""; } }
        private string _d2; [DataMember] public string D2 { get { return _d2; } set { _d2 = value ?? ""; } }
        private string _d3; [DataMember] public string D3 { get { return _d3; } set { _d3 = value ?? ""; } }
        private string _d4; [DataMember] public string D4 { get { return _d4; } set { _d4 = value ?? ""; } }
        private string _d5; [DataMember] public string D5 { get { return _d5; } set { _d5 = value ?? ""; } }

        /// <summary>
        /// Obdobi has no null handling either; an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime Obdobi { get; set; }
    }

    /// <summary>
    /// Same pattern as the class above: strings coerce null to "", value types do not.
    /// </summary>
    [DataContract]
    public class EvidencniUdajeZamestnancu
    {
        /// <summary>
        /// OsCislo is a decimal, not a string, so it defaults to 0 and gets no null handling.
        /// </summary>
        [DataMember] public decimal OsCislo { get; set; }
        private string _titul; [DataMember] public string Titul { get { return _titul; } set { _titul = value ?? ""; } }
        private string _jmeno; [DataMember] public string Jmeno { get { return _jmeno; } set { _jmeno = value ?? ""; } }
        private string _rodneJmeno; [DataMember] public string RodneJmeno { get { return _rodneJmeno; } set { _rodneJmeno = value ?? ""; } }
        private string _prijmeni; [DataMember] public string Prijmeni { get { return _prijmeni; } set { _prijmeni = value ?? ""; } }
        private string _titulZa; [DataMember] public string TitulZa { get { return _titulZa; } set { _titulZa = value ?? ""; } }
        private string _ulice; [DataMember] public string Ulice { get { return _ulice; } set { _ulice = value ?? ""; } }
        private string _cisloDomu; [DataMember] public string CisloDomu { get { return _cisloDomu; } set { _cisloDomu = value ?? ""; } }
        private string _psc; [DataMember] public string Psc { get { return _psc; } set { _psc = value ?? ""; } }
        private string _obec; [DataMember] public string Obec { get { return _obec; } set { _obec = value ?? ""; } }
        private string _statniPrislusnost; [DataMember] public string StatniPrislusnost { get { return _statniPrislusnost; } set { _statniPrislusnost = value ?? ""; } }
        private string _telefon; [DataMember] public string Telefon { get { return _telefon; } set { _telefon = value ?? ""; } }
        private string _mobil; [DataMember] public string Mobil { get { return _mobil; } set { _mobil = value ?? ""; } }
        private string _eMail; [DataMember] public string EMail { get { return _eMail; } set { _eMail = value ?? ""; } }
        /// <summary>
        /// PlatnyPomer defaults to false when it is not supplied.
        /// </summary>
        [DataMember] public bool PlatnyPomer { get; set; }

        private string _kmenoveStredisko; [DataMember] public string KmenoveStredisko { get { return _kmenoveStredisko; } set { _kmenoveStredisko = value ?? ""; } }
        private string _nazevPracMista; [DataMember] public string NazevPracMista { get { return _nazevPracMista; } set { _nazevPracMista = value ?? ""; } }
        private string _typPracPomeru; [DataMember] public string TypPracPomeru { get { return _typPracPomeru; } set { _typPracPomeru = value ?? ""; } }
    }
}
