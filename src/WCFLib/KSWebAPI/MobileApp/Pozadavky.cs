using AlriDor;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace WCFLib.KSWebAPI.MobileApp
{
    /// <summary>
    /// Requests (požadavky) for the mobile app, read through the data function the caller passes
    /// (GetDataRequest, so the licence check applies).
    ///
    /// The general request list is the item group "SeznamPozadavku", one row per request:
    /// IdPoz, IdVazba, OsCislo (the applicant), Prijmeni, Jmeno, Typ ("dovol", "absence", "stabs",
    /// "sluzc", "zmuctu", "zmosudaju"), Stav (workflow state value), SysStav (system state: "n" new
    /// and "s" in approval are unresolved, any other value is resolved), Storno (1 = cancelled),
    /// FazeAkt, DatumPodani (filed on), DatumOd, DatumDo, Duvod (the applicant's reason),
    /// Schvalovatel (OsCislo of the approver) and PlatnostDo (the request expires after this day;
    /// empty = never).
    /// The reason of the last state change is the Duvod that ZmenaStavu writes into the item
    /// group "WorkflowProcess" (IdPoz, Stav, Duvod).
    /// </summary>
    public static class Pozadavky
    {
        private const string ItemGroupSeznam = "SeznamPozadavku";
        private const string ItemGroupWorkflow = "WorkflowProcess";
        private const string ItemGroupZmenaOsUdaju = "PozadavkyZmenaOsobnichUdaju";

        private const string SeznamItems = "IdPoz, IdVazba, OsCislo, Prijmeni, Jmeno, Typ, Stav, SysStav, Storno, FazeAkt, DatumPodani, DatumOd, DatumDo, Duvod, Schvalovatel, PlatnostDo";

        private const string ZmenaOsUdajuItems = "IdPoz, OsCislo, Jmeno, Prijmeni, Titul, TitulZa, RodneJmeno, MistoNarozeni, RodinStav, StPrisl, CisloOp, CisloOpPlatnost, CisloPasu, CisloPasuPlatnost, PasVydal, TrUlice, TrCislo, MistoTrv, PscTrv, PostaTrv, StatAdr, PrUlice, PrCislo, MistoPrech, PscPrech, PostaPrech, PrechStatAdr, PrUlicePrazdny, PrMistoPrazdny, PrPostaPrazdny, PrechStatAdrPrazdny, ZdravPoj, ZdravPojOd, Duvod";

        /// <summary>
        /// SysStav values of a request that is not resolved yet.
        /// </summary>
        private static readonly string[] NevyrizeneStavy = { "n", "s" };

        #region seznamy

        /// <summary>
        /// The employee's own requests filed in [datumOd, datumDo] (whole days), newest first, as
        /// JSON (ISO dates).
        /// </summary>
        public static string GetMyPozadavky(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            return _toJson(_myPozadavky(osCislo, datumOd, datumDo, verification, func_dataRequest));
        }

        /// <summary>
        /// Unresolved, not cancelled requests filed in [datumOd, datumDo] that the employee is to
        /// approve, newest first, as JSON (ISO dates).
        /// </summary>
        public static string GetPozadavkyKReseni(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            return _toJson(_pozadavkyKReseni(osCislo, datumOd, datumDo, verification, func_dataRequest));
        }

        /// <summary>
        /// Other employees' requests filed in [datumOd, datumDo] that the employee approves and
        /// that are already resolved, newest first, as JSON (ISO dates).
        /// </summary>
        public static string GetPozadavkyOstatnich(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            return _toJson(_pozadavkyOstatnich(osCislo, datumOd, datumDo, verification, func_dataRequest));
        }

        /// <summary>
        /// Counts of the three lists above per type and system state: rows of Skupina ("moje",
        /// "kreseni", "ostatni"), Typ, SysStav and Pocet, as JSON. Groups with no request have no
        /// row.
        /// </summary>
        public static string getPozadavkyStatistika(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            DataTable statistika = new DataTable("PozadavkyStatistika");
            statistika.Columns.Add("Skupina", typeof(string));
            statistika.Columns.Add("Typ", typeof(string));
            statistika.Columns.Add("SysStav", typeof(string));
            statistika.Columns.Add("Pocet", typeof(int));

            var skupiny = new List<KeyValuePair<string, DataTable>>
            {
                new KeyValuePair<string, DataTable>("moje", _myPozadavky(osCislo, datumOd, datumDo, verification, func_dataRequest)),
                new KeyValuePair<string, DataTable>("kreseni", _pozadavkyKReseni(osCislo, datumOd, datumDo, verification, func_dataRequest)),
                new KeyValuePair<string, DataTable>("ostatni", _pozadavkyOstatnich(osCislo, datumOd, datumDo, verification, func_dataRequest))
            };

            foreach (var skupina in skupiny)
            {
                var pocty = skupina.Value.AsEnumerable()
                    .GroupBy(r => new { Typ = _text(r, "Typ"), SysStav = _text(r, "SysStav") })
                    .OrderBy(g => g.Key.Typ, StringComparer.Ordinal)
                    .ThenBy(g => g.Key.SysStav, StringComparer.Ordinal);

                foreach (var g in pocty)
                {
                    statistika.Rows.Add(skupina.Key, g.Key.Typ, g.Key.SysStav, g.Count());
                }
            }

            return new KSData(APIType.MobilApp).GetJson(statistika, DateFormatHandling.IsoDateFormat);
        }

        #endregion

        #region jednotlive pozadavky

        /// <summary>
        /// The reason given with the request's last state change (WorkflowProcess.Duvod), "" when
        /// there is none.
        /// </summary>
        public static string GetDuvodZmeny(int idPoz, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupWorkflow;
            parameters.Items = "IdPoz, Stav, Duvod";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("IdPoz", "=", idPoz);
            parameters.JsonOptions = _options(idPoz, null);

            DataTable dt = func_dataRequest(parameters, verification);
            if (dt == null || dt.Rows.Count == 0)
                return string.Empty;

            // The last row is the latest change when the group keeps a history.
            return _text(dt.Rows[dt.Rows.Count - 1], "Duvod");
        }

        /// <summary>
        /// One personal-data change request with the reason of its last state change
        /// (DuvodZmeny), as JSON; "" when there is no such request.
        /// </summary>
        public static string getPozadevekZmosudajuDetail(int idPoz, decimal osCislo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupZmenaOsUdaju;
            parameters.Items = ZmenaOsUdajuItems;
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("IdPoz", "=", idPoz);
            parameters.JsonOptions = _options(idPoz, osCislo);

            DataTable dt = func_dataRequest(parameters, verification);
            if (dt == null || dt.Rows.Count == 0)
                return string.Empty;

            string duvodZmeny = GetDuvodZmeny(idPoz, verification, func_dataRequest);
            dt.Columns.Add("DuvodZmeny", typeof(string));
            foreach (DataRow row in dt.Rows)
            {
                row["DuvodZmeny"] = duvodZmeny;
            }

            return new KSData(APIType.MobilApp).GetJson(dt, DateFormatHandling.MicrosoftDateFormat);
        }

        /// <summary>
        /// True when the employee (osCislo: the personal number as text) has a request of this
        /// type (e.g. "zmosudaju", "zmuctu") that is neither resolved nor cancelled.
        /// </summary>
        public static bool AktivniPozadavekOfTypeExist(string osCislo, string typ, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            if (string.IsNullOrWhiteSpace(osCislo))
                throw new ArgumentException("Není zadáno osobní číslo.", nameof(osCislo));
            if (string.IsNullOrWhiteSpace(typ))
                throw new ArgumentException("Není zadán typ požadavku.", nameof(typ));

            decimal osCisloNum = decimal.Parse(osCislo, NumberStyles.Number, CultureInfo.InvariantCulture);

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = "IdPoz, OsCislo, Typ, SysStav, Storno";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("OsCislo", "=", osCisloNum),
                JsonSearchCriteriaBuilder.Get("Typ", "=", typ),
                JsonSearchCriteriaBuilder.Get(NevyrizeneStavy.ToList(), "SysStav", "=", "or")
            });
            parameters.JsonOptions = _options(null, osCisloNum, true);

            // The criteria keep to unresolved requests; cancelled ones are left out here.
            DataTable dt = func_dataRequest(parameters, verification);
            return dt != null && dt.AsEnumerable().Any(r => !_isStorno(r));
        }

        /// <summary>
        /// null when the request does not exist or the employee (or the employee being represented)
        /// is neither its applicant nor its approver; otherwise whether its PlatnostDo has passed.
        /// </summary>
        public static bool? pozadavekExpiroval(decimal osCislo, string verification, int idPoz, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            var osoby = new List<decimal> { osCislo };
            if (Globals.Zastupovany != 0 && Globals.Zastupovany != osCislo)
            {
                osoby.Add(Globals.Zastupovany);
            }

            var pristup = new List<string>();
            foreach (decimal os in osoby)
            {
                pristup.Add(JsonSearchCriteriaBuilder.Get("OsCislo", "=", os));
                pristup.Add(JsonSearchCriteriaBuilder.Get("Schvalovatel", "=", os));
            }

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = "IdPoz, OsCislo, Schvalovatel, PlatnostDo";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("IdPoz", "=", idPoz),
                JsonSearchCriteriaBuilder.Join(pristup, "or")
            });
            parameters.JsonOptions = _options(idPoz, osCislo);

            DataTable dt = func_dataRequest(parameters, verification);
            if (dt == null || dt.Rows.Count == 0)
                return null;

            object platnostDo = dt.Rows[0]["PlatnostDo"];
            if (platnostDo == null || Convert.IsDBNull(platnostDo) || string.IsNullOrWhiteSpace(Convert.ToString(platnostDo, CultureInfo.InvariantCulture)))
                return false;

            return Convert.ToDateTime(platnostDo, CultureInfo.InvariantCulture).Date < DateTime.Today;
        }

        /// <summary>
        /// Typ of the request (e.g. "dovol", "absence"), "" when it is not found.
        /// </summary>
        public static string GetTypPozadavku(decimal osCislo, string verification, int idPoz, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = "IdPoz, Typ";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("IdPoz", "=", idPoz);
            parameters.JsonOptions = _options(idPoz, osCislo);

            DataTable dt = func_dataRequest(parameters, verification);
            if (dt == null || dt.Rows.Count == 0)
                return string.Empty;

            return _text(dt.Rows[0], "Typ");
        }

        #endregion

        #region pomocne

        private static DataTable _myPozadavky(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = SeznamItems;
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("OsCislo", "=", osCislo),
                _obdobi(datumOd, datumDo)
            });
            parameters.JsonOptions = _options(null, osCislo, true);

            return _sorted(func_dataRequest(parameters, verification));
        }

        private static DataTable _pozadavkyKReseni(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = SeznamItems;
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("Schvalovatel", "=", osCislo),
                JsonSearchCriteriaBuilder.Get(NevyrizeneStavy.ToList(), "SysStav", "=", "or"),
                _obdobi(datumOd, datumDo)
            });
            parameters.JsonOptions = _options(null, osCislo);

            DataTable dt = _sorted(func_dataRequest(parameters, verification));

            // Cancelled requests need no decision any more.
            foreach (DataRow row in dt.AsEnumerable().Where(_isStorno).ToList())
            {
                dt.Rows.Remove(row);
            }
            return dt;
        }

        private static DataTable _pozadavkyOstatnich(decimal osCislo, DateTime datumOd, DateTime datumDo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            var vyrizene = NevyrizeneStavy.Select(s => JsonSearchCriteriaBuilder.Get("SysStav", "<>", s)).ToList();

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = ItemGroupSeznam;
            parameters.Items = SeznamItems;
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("Schvalovatel", "=", osCislo),
                JsonSearchCriteriaBuilder.Get("OsCislo", "<>", osCislo),
                JsonSearchCriteriaBuilder.Get(vyrizene),
                _obdobi(datumOd, datumDo)
            });
            parameters.JsonOptions = _options(null, osCislo);

            return _sorted(func_dataRequest(parameters, verification));
        }

        /// <summary>
        /// DatumPodani from the first day to the last one, both whole days: &gt;= datumOd and
        /// &lt; the day after datumDo, so times within the last day count as well.
        /// </summary>
        private static string _obdobi(DateTime datumOd, DateTime datumDo)
        {
            return JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("DatumPodani", ">=", datumOd.Date),
                JsonSearchCriteriaBuilder.Get("DatumPodani", "<", datumDo.Date.AddDays(1))
            });
        }

        /// <summary>
        /// The options the request item groups read: the request id and the employee looking at
        /// it (absent values are left out), and with mePozadavky the employee's own requests in
        /// every state.
        /// </summary>
        private static string _options(int? idPoz, decimal? osCislo, bool mePozadavky = false)
        {
            var options = new Dictionary<string, string>();
            if (idPoz.HasValue) options.Add("IdPozadavku", idPoz.Value.ToString(CultureInfo.InvariantCulture));
            if (osCislo.HasValue) options.Add("PozadavkyOsCisloZpr", osCislo.Value.ToString(CultureInfo.InvariantCulture));
            if (mePozadavky)
            {
                options.Add("PozadavkyStavy", "vse");
                options.Add("PozadavkyZadatel", "mepozadavky");
            }
            return JsonConvert.SerializeObject(options);
        }

        private static DataTable _sorted(DataTable dt)
        {
            if (dt == null)
                return new DataTable();

            var sort = new List<string>();
            if (dt.Columns.Contains("DatumPodani")) sort.Add("DatumPodani DESC");
            if (dt.Columns.Contains("IdPoz")) sort.Add("IdPoz DESC");
            if (sort.Count == 0 || dt.Rows.Count < 2)
                return dt;

            DataView view = dt.DefaultView;
            view.Sort = string.Join(", ", sort);
            return view.ToTable();
        }

        private static bool _isStorno(DataRow row)
        {
            if (!row.Table.Columns.Contains("Storno") || Convert.IsDBNull(row["Storno"]))
                return false;

            int storno;
            return int.TryParse(Convert.ToString(row["Storno"], CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out storno) && storno != 0;
        }

        private static string _text(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || Convert.IsDBNull(row[column]))
                return string.Empty;

            return Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim();
        }

        private static string _toJson(DataTable dt)
        {
            return new KSData(APIType.MobilApp).GetJson(dt, DateFormatHandling.IsoDateFormat);
        }

        #endregion
    }
}
