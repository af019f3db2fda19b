/*
 * Serves mobile and tablet clients with an employee's employment records, yearly pay history,
 * upcoming birthdays and work anniversaries, the current period, request lists, and new vacation
 * requests. Every string endpoint follows the same sequence. It reads the token from the header,
 * runs OnOperationContractStart and returns ErrorText if that fails. It then fetches data through
 * GetDataRequest or a WCFLib helper that receives GetDataRequest as a callback. Any exception is
 * passed to _ProcessException and that result is serialized. On success the result is wrapped in a
 * KSWebAPI_Response with StatusCode "200", OnOperationContractEnd is called, and the response is
 * serialized with JavaScriptSerializer. Because Data is usually already a JSON string, clients
 * receive JSON that contains an embedded JSON string. GetPomery is different: it returns a
 * DataTable and adds readable texts from lookup tables, each fetched by its own request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using AlriDor;
using AlriDor.Extensions;
using AlriDor.Funkce;
using AlriDor.KSDataAPI;
using AlriDor.Obecne;
using Newtonsoft.Json;
using static AlriDor.KSDataAPI.KSData;


namespace AlriDor.AS.WCF
{
	public partial class KSWebAPIMob: KSWebAPI, IKSWebAPIMob
	{

        //aktuální pracovní poměry a pracovní místa podle osobního/personálního čísla - zapojení pro meb a tablet
        public System.Data.DataTable GetPomery(string verification, decimal? adc_os_cislo, string searchOsCisla)
        {
            KSData ksData = new KSData(APIType.Tablet, "");
            KSWebAPI_Parameters kwa = new KSWebAPI_Parameters();
            kwa.ItemGroup = "PracovniPomery";
            kwa.Items = "OsCislo, CisloPom, IdPracmist, PovFunkce, DruhPomJ, PracStr, TypKal, Smena, DatumNastupu, ZkDoba, DobaUvazku,  TypMzdy, Trida, MzdStup, Tarif, OsHodn, PremCast";
            // With a personal number, the criterion requires OsCislo equal to it (inserted
            // unquoted, as a number) and DruhPom not equal to "8". Without one, searchOsCisla is
            // passed unchanged as JsonOptions. If both are missing, no search criterion or options
            // are set.
            if (adc_os_cislo != null)
            {
                kwa.JsonSearchCriteria = "[[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }]," +
                    "\"and\",[ { \"Item\": \"DruhPom\", \"Operator\": \"<>\", \"Value\":  \"8\"}]" +
                    "]";
            }
            else if(!string.IsNullOrEmpty(searchOsCisla))
            {
                kwa.JsonOptions = searchOsCisla;

            }
            var dt_pomery = GetDataRequest(kwa, verification);
            // These text columns start empty after the fetch and are filled row by row in the loop
            // below. DruhPom_text is filled from the DruhPomJ column.
            dt_pomery.Columns.Add("PovFunkce_text", typeof(string));
            dt_pomery.Columns.Add("DruhPom_text", typeof(string));
            dt_pomery.Columns.Add("PracStr_text", typeof(string));
            dt_pomery.Columns.Add("TypKal_text", typeof(string));
            dt_pomery.Columns.Add("DobaUvazku_text", typeof(string));
            dt_pomery.Columns.Add("TypMzdy_text", typeof(string));
            //načíst číselné položky z číselníků
            var tmp = dt_pomery.AsEnumerable().Select(aa => aa.Field<string>("PovFunkce")).ToList();
            kwa = new KSWebAPI_Parameters();
            kwa.ItemGroup = "PracovniMista";
            kwa.Items = "CisPracmist,NazPracmist";
            kwa.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(tmp,"CisPracmist", "=", "or");
            var dt_pracovniMista = GetDataRequest(kwa, verification);

            tmp = dt_pomery.AsEnumerable().Select(aa => aa.Field<string>("DruhPomJ")).ToList();
            kwa = new KSWebAPI_Parameters();
            kwa.ItemGroup = "DruhyPracPom";
            kwa.Items = "UzivDruh,Vyznam";
            kwa.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(tmp, "UzivDruh", "=", "or");
            var dt_model_pracPom = GetDataRequest(kwa, verification);

            tmp = dt_pomery.AsEnumerable().Select(aa => aa.Field<string>("PracStr")).ToList();
            kwa = new KSWebAPI_Parameters();
            kwa.ItemGroup = "Strediska";
            kwa.Items = "Str,Nazev";
            kwa.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(tmp, "Str", "=", "or");
            var dt_strediska = GetDataRequest(kwa, verification);

            tmp = dt_pomery.AsEnumerable().Select(aa => aa.Field<string>("DobaUvazku")).ToList();
            kwa = new KSWebAPI_Parameters();
            kwa.ItemGroup = "DelkyUvazku";
            kwa.Items = "Cislo,Vyznam";
            kwa.JsonSearchCriteria = WCFLib.KSWebAPI.JsonSearchCriteriaBuilder.Get(tmp, "Cislo", "=", "or");
            var dt_delky_uvazku = GetDataRequest(kwa, verification);

            // Each text is filled only when the source value is not DBNull and the lookup table
            // has rows. If no lookup row matches, FirstOrDefault leaves the text null.
            foreach (DataRow row in dt_pomery.Rows)
            {
                if(row["PovFunkce"] != DBNull.Value && dt_pracovniMista.Rows.Count > 0)
                {
                    // Only the employment value is trimmed here; CisPracmist is compared
                    // untrimmed. For employment kinds, cost centres and contract lengths both
                    // sides are trimmed.
                    var pf = Convert.ToString(row["PovFunkce"]).Trim();

                    row["PovFunkce_text"] = dt_pracovniMista.AsEnumerable().Where(aa => aa.Field<string>("CisPracmist") == pf).Select(aa => aa.Field<string>("NazPracmist")).FirstOrDefault();
                        
                }
                
                if(row["DruhPomJ"] != DBNull.Value)
                {
                    string dp = Convert.ToString(row["DruhPomJ"]);
                    if (dt_model_pracPom.Rows.Count > 0)
                    {
                        row["DruhPom_text"] = dt_model_pracPom.AsEnumerable().Where(aa => aa.Field<string>("UzivDruh").Trim() == dp.Trim()).Select(aa => aa.Field<string>("Vyznam")).FirstOrDefault();   
                    }
                       
                }

                if (row["PracStr"] != DBNull.Value && dt_strediska.Rows.Count > 0)
                {
                    var ps = Convert.ToString(row["PracStr"]).Trim();
                    row["PracStr_text"] = dt_strediska.AsEnumerable().Where(aa => aa.Field<string>("Str").Trim() == ps).Select(aa => aa.Field<string>("Nazev")).FirstOrDefault();
                }

                // TypKal and TypMzdy are converted to short and resolved through the static code
                // lists in AlriDor.Ciselniky, so they need no request. A value outside the short
                // range makes Convert.ToInt16 throw.
                if (row["TypKal"] != DBNull.Value)
                {
                    var typKal = Convert.ToInt16(row["TypKal"]);
                    row["TypKal_text"] = AlriDor.Ciselniky.CisTypKal.Nazev(typKal);
                }

                if (row["DobaUvazku"] != DBNull.Value && dt_delky_uvazku.Rows.Count > 0)
                {
                    var du = Convert.ToString(row["DobaUvazku"]).Trim();
                    row["DobaUvazku_text"] = dt_delky_uvazku.AsEnumerable().Where(aa => aa.Field<string>("Cislo").Trim() == du).Select(aa => aa.Field<string>("Vyznam")).FirstOrDefault();
                }

                if (row["TypMzdy"] != DBNull.Value)
                {
                    var typMzdy = Convert.ToInt16(row["TypMzdy"]);
                    row["TypMzdy_text"] = AlriDor.Ciselniky.CisTypMzdy.Nazev(typMzdy);
                }
            }
            return dt_pomery;
        }
       
        /// <summary>
        /// Returns the employee's current employment records for the signed-in user. The work is
        /// delegated to Misc.getAktPracovniPomery, with the employee's period and GetDataRequest as
        /// the data source. Os_cislo.Value throws when the session carries no personal number.
        /// </summary>
        public string GetPomeryAktRequests()
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var datum_akt_obdobi = ViceIco.ObdobiPodnikuPodleZamestnance(os_cislo, 1);
            var response = new KSWebAPI_Response();
            System.Data.DataTable dt_data = null;

            //vlastní akce
            try
            {
                dt_data = WCFLib.KSWebAPI.MobileApp.Misc.getAktPracovniPomery(os_cislo, currentUser, datum_akt_obdobi, GetDataRequest, "");
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);
                return new JavaScriptSerializer().Serialize(resp);
            }



            var ks_data = new KSData(APIType.Tablet);
            response.StatusCode = "200";
            // MicrosoftDateFormat makes the dates inside Data come out as "/Date(ticks)/" strings.
            response.Data = ks_data.GetJson(dt_data, DateFormatHandling.MicrosoftDateFormat);
            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }


        /// <summary>
        /// Builds one entry per employment number with tariff, personal rating and bonus share for
        /// each year of a window. The window ends on 31 December of the current year and starts
        /// with the year of the date four years earlier. For example, in 2024 the window covers
        /// 2020 to 2024.
        /// </summary>
        public string GetMyPracPostupy()
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var ks_data = new KSData(APIType.Tablet, "");
            var now = DateTime.Now;
            var relevant_end_date = new DateTime(now.Year, 12, 31);
            var relevant_start_date = relevant_end_date.AddYears(-4);
            var first_year_date = relevant_start_date.PosledniDen();
            // The loop steps first_year_date forward one year at a time and records each year
            // until the date passes relevant_end_date. relevant_years therefore runs in ascending
            // order.
            var relevant_years = new List<int>();
            while (first_year_date <= relevant_end_date)
            {
                relevant_years.Add(first_year_date.Year);
                first_year_date = first_year_date.AddYears(1);
            }
            // The start date is moved back to 1 January of its year. In 2024 this turns 2020-12-31
            // into 2020-01-01, so the query also catches records that ended early in the first
            // year.
            relevant_start_date = new DateTime(relevant_start_date.Year, 1, 1);

            var param = new KSWebAPI_Parameters();
            param.ItemGroup = "PracovniPostup";
            param.Items = "OsCislo,CisloPom, Tarif, OsHodn, PremCast,PlatnostOd,PlatnostDo";
            // The criterion selects records of this employee whose validity overlaps the window.
            // PlatnostOd must be on or before the window end or null, and PlatnostDo must be on or
            // after the window start or null.
            param.JsonSearchCriteria = "[[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() +
            " }],\"and\",[ { \"Item\": \"PlatnostOd\", \"Operator\": \"<=\", \"Value\": \"" + relevant_end_date.ToString("yyyy-MM-dd") +
            "\" }, \"OR\", { \"Item\": \"PlatnostOd\", \"Operator\": \"=\", \"Value\": \"null\" }],\"and\",[ " +
            "{ \"Item\": \"PlatnostDo\", \"Operator\": \">=\", \"Value\": \"" + relevant_start_date.ToString("yyyy-MM-dd") +
            "\" }, \"OR\", { \"Item\": \"PlatnostDo\", \"Operator\": \"=\", \"Value\": \"null\" }]]";

            DataTable dt_data = null;
            
            //vlastní akce
            try
            {
                dt_data = GetDataRequest(param,currentUser);
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error,currentUser);
                
                return new JavaScriptSerializer().Serialize(resp);
            }

            // Field<short> requires the CisloPom column to be typed as short and throws
            // InvalidCastException otherwise. Distinct gives one output entry per employment
            // number.
            var posl_pp = dt_data.AsEnumerable().Select(aa => aa.Field<short>("CisloPom")).Distinct().ToList();

            var result = new List<object>();
            foreach (var cislo_pom in posl_pp)
            {
                var list_tarif = new List<decimal>();
                var list_os_hodn = new List<decimal>();
                var list_prem_cast = new List<decimal>();
                foreach (var yr in relevant_years)
                {
                    var ldt_konec_roku = new DateTime(yr, 12, 31);
                    // For each year the record in force at year end is used, meaning the one with
                    // the latest PlatnostOd on or before 31 December. This means a change made
                    // mid-year is shown for that year. An open (null) PlatnostOd counts as in force
                    // from the start, below any dated record.
                    var tarifRow = dt_data.AsEnumerable().Where(aa => aa.Field<short>("CisloPom") == cislo_pom && (aa.Field<DateTime?>("PlatnostOd") ?? DateTime.MinValue) <= ldt_konec_roku).OrderByDescending(aa => aa.Field<DateTime?>("PlatnostOd")).FirstOrDefault();
                    // A year with no record in force, or a column holding DBNull, reports 0 for
                    // that value. All three lists therefore always have one item per year.
                    decimal tarif = 0;
                    decimal osHodn = 0;
                    decimal premCast = 0;
                    if (tarifRow != null)
                    {
                        
                        if (tarifRow["Tarif"] != DBNull.Value)
                            tarif = Convert.ToDecimal(tarifRow["Tarif"]);
                        if (tarifRow["OsHodn"] != DBNull.Value)
                            osHodn = Convert.ToDecimal(tarifRow["OsHodn"]);
                        if (tarifRow["PremCast"] != DBNull.Value)
                            premCast = Convert.ToDecimal(tarifRow["PremCast"]);
                    }
                    list_tarif.Add(tarif);
                    list_os_hodn.Add(osHodn);
                    list_prem_cast.Add(premCast);
                }
                var list_rok = relevant_years.Select(i => Convert.ToString(i)).ToList();
                // The anonymous type's property names become the JSON keys. The lists line up by
                // index with list_rok; for example, list_tarif[0] is the tariff for the first year
                // in list_rok.
                var cisloPP_data = new { cislo_pom, list_rok, list_tarif, list_os_hodn, list_prem_cast };
                result.Add(cisloPP_data);
            }


            // The result is serialized first and stored as a string in Data, and the whole
            // response is serialized again below.
            var data = new JavaScriptSerializer().Serialize(result);

            var response = new KSWebAPI_Response();
            response.Data = data;
            response.StatusCode = "200";

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Returns Globals.AktObdobi as a JSON date. The read happens inside try so that a failure
        /// goes through _ProcessException like the other endpoints.
        /// </summary>
        public string GetAktualniObdobiRequests()
        {
            string token = GetTokenFromHeader();
            WCFLib.KSWebAPI.MobileApp.RequestData rd = new WCFLib.KSWebAPI.MobileApp.RequestData();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var ks_data = new KSData(APIType.Tablet);

            var response = new KSWebAPI_Response();

            DateTime aktObdobi;
            try
            {
                aktObdobi = Globals.AktObdobi;
            }
            catch (Exception ex)
            {
                var resp = _ProcessException(ex, currentUser);
                return new JavaScriptSerializer().Serialize(resp);
            }


            response.Data = ks_data.GetJson(aktObdobi, DateFormatHandling.MicrosoftDateFormat);
            response.StatusCode = "200";

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Lists birthdays and work anniversaries that fall between today and 21 days from now,
        /// both ends included. The permission check runs after the session start, and a missing
        /// Jubilea permission returns the serialized result of _getMissingPermissionResponse. When
        /// Globals.Zastupovany is nonzero, the search uses that personal number instead of the
        /// user's own.
        /// </summary>
        public string GetAnniversaryRequests()
        {   
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;

            
            if (!AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.Jubilea))
            {
                return new JavaScriptSerializer().Serialize(_getMissingPermissionResponse());
            }

            if (Globals.Zastupovany != 0)
                os_cislo = Globals.Zastupovany;

            var pom_interval = 21;
            var today = DateTime.Now.Date;
            var limit_date = today.AddDays(pom_interval);

            

            var param = new KSWebAPI_Parameters();
            param.ItemGroup = "KmenoveUdaje";
            // The options are written with single quotes and then turned into double quotes to
            // form valid JSON. The result is, for example, { "PodrizZam": 1, "OsCislo": 123}.
            param.JsonOptions = ("{ 'PodrizZam': 1, 'OsCislo': " + os_cislo.ToString() + "}").Replace("'","\"");
                param.Items = "OsCislo, Jmeno, Prijmeni, Titul, RodneCislo, DatumNastupu, Datum1Nast";

            DataTable dt_data = null;
            try
            {
                dt_data = GetDataRequest(param, currentUser);
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);

                return new JavaScriptSerializer().Serialize(resp);
            }

            var dt = new DataTable();
            dt.Columns.Add("OsCislo", typeof(decimal));
            dt.Columns.Add("jmeno", typeof(string));
            dt.Columns.Add("duvod", typeof(string));
            dt.Columns.Add("jubileum_popis", typeof(string));
            dt.Columns.Add("datum", typeof(DateTime));
            
            // One employee can produce two rows, one for a birthday and one for a work
            // anniversary. Both rows carry the same name text, built as title, surname and first
            // name separated by spaces.
            foreach (DataRow row in dt_data.Rows)
            {
                var os_cislo2 = Convert.ToDecimal(row["OsCislo"]);
                var jmeno = row["Jmeno"].ToString().Trim();
                var prijmeni = row["Prijmeni"].ToString().Trim();
                var titul = row["Titul"].SafeString();
                var rc = row["RodneCislo"].SafeString().Trim();

                // The birthday check runs only when a birth number is present; the birth date is
                // derived from it by F_RodneCislo.DatumNarozeni.
                if (!string.IsNullOrEmpty(rc))
                {
                    DateTime date_rc = F_RodneCislo.DatumNarozeni(rc);
                    // The birth date is moved into the current year, or into the next one when it
                    // has already passed, so a January birthday is found in late December. For 29
                    // February this lands on 28 February in a non-leap year.
                    var today_rc = date_rc.AddYears(today.Year - date_rc.Year); //posuzování podle data narození v již stávajícím roce
                    if (today_rc < today)
                        today_rc = date_rc.AddYears(today.Year + 1 - date_rc.Year);
                    if (today_rc >= today && today_rc <= limit_date)
                    {
                        // The age is computed for limit_date, the end of the window, not for the
                        // birthday itself.
                        int age = F_RodneCislo.Vek(rc, limit_date);

                        var rw = dt.NewRow();
                        rw["OsCislo"] = os_cislo2;
                        rw["jmeno"] = titul + " " + prijmeni + " " + jmeno;
                        rw["duvod"] = "narozeniny";
                        rw["jubileum_popis"] = string.Format("{0} let",age);
                        rw["datum"] = today_rc;
                        dt.Rows.Add(rw);
                    }
                }
               

                // Datum1Nast takes priority over DatumNastupu when it is present.
                var today_nast = Convert.ToDateTime(row["DatumNastupu"]); //posuzování podle data nástupu v již stávajícím roce
                if(row["Datum1Nast"] != DBNull.Value)
                    today_nast = Convert.ToDateTime(row["Datum1Nast"]);
                today = DateTime.Now.Date;
                // Example: if today is 2024-12-20, the window ends 2025-01-10. A start date of
                // 2015-01-05 first gives 2024-01-05, which has passed, so the next-year date
                // 2025-01-05 is used and falls inside the window.
                var today_jubileum = today_nast.AddYears(today.Year - today_nast.Year);
                // As with birthdays, an anniversary already past this year is taken in the next.
                if (today_jubileum < today)
                    today_jubileum = today_nast.AddYears(today.Year + 1 - today_nast.Year);
                if (today_jubileum >= today && today_jubileum <= limit_date)
                {
                    // Like the age, the number of years comes from YearsAfter measured against
                    // limit_date.
                    int age = today_nast.YearsAfter(limit_date);

                    var rw = dt.NewRow();
                    rw["OsCislo"] = os_cislo2;
                    rw["jmeno"] = titul + " " + prijmeni + " " + jmeno;
                    rw["duvod"] = "pracovní výročí";
                    rw["jubileum_popis"] = string.Format("{0} let", age);
                    rw["datum"] = today_jubileum;
                    dt.Rows.Add(rw);
                }
            }

            // The rows are projected into anonymous objects so that JavaScriptSerializer writes
            // plain objects. JavaScriptSerializer writes the datum value as a
            // "\/Date(milliseconds)\/" string.
            var results = dt.AsEnumerable().Select(aa=> new { OsCislo = aa.Field<decimal>("OsCislo"), jmeno = aa.Field<string>("jmeno"), duvod = aa.Field<string>("duvod"), jubileum_popis = aa.Field<string>("jubileum_popis"), datum = aa.Field<DateTime>("datum") });
            var response = new KSWebAPI_Response();
            response.Data = new JavaScriptSerializer().Serialize(results);
            response.StatusCode = "200";
            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);

           
        }

        #region pozadavky

        /// <summary>
        /// The four request endpoints in this region share one shape. Data is preset to "[]", then
        /// replaced by the JSON string returned from the matching WCFLib Pozadavky method. Each
        /// method receives the personal number, the date range, the user and GetDataRequest.
        /// </summary>
        public string GetMyPozadavkyRequests(DateTime datumod, DateTime datumdo)
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var response = new KSWebAPI_Response();
            response.StatusCode = "200";
            response.Data = "[]";

            try
            {
                response.Data = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetMyPozadavky(os_cislo, datumod, datumdo, currentUser, GetDataRequest);
                response.StatusCode = "200";
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);

                return new JavaScriptSerializer().Serialize(resp);
            }

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }

        public string GetPozadavkyKReseniRequests(DateTime datumod, DateTime datumdo)
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var where_clause = string.Empty;
            var response = new KSWebAPI_Response();
            response.Data = "[]";

            try
            {
                response.Data = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetPozadavkyKReseni(os_cislo, datumod, datumdo, currentUser, GetDataRequest);
                response.StatusCode = "200";
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);

                return new JavaScriptSerializer().Serialize(resp);
            }

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }

        public string GetPozadavkyOstatnichRequests(DateTime datumod, DateTime datumdo)
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var where_clause = string.Empty;
            var response = new KSWebAPI_Response();
            response.Data = "[]";


            try
            {
                response.Data = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetPozadavkyOstatnich(os_cislo, datumod, datumdo, currentUser, GetDataRequest);
                response.StatusCode = "200";

            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);

                return new JavaScriptSerializer().Serialize(resp);
            }

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }

        public string GetPozadavkyStatiska(DateTime datumod, DateTime datumdo)
        {
            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            decimal os_cislo = ocs.Os_cislo.Value;
            var where_clause = string.Empty;
            var response = new KSWebAPI_Response();
            response.Data = "[]";

            try
            {
                response.Data = WCFLib.KSWebAPI.MobileApp.Pozadavky.getPozadavkyStatistika(os_cislo, datumod, datumdo, currentUser, GetDataRequest);
                response.StatusCode = "200";
                
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);

                return new JavaScriptSerializer().Serialize(resp);
            }

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);
        }
        #endregion

        /// <summary>
        /// Reads the raw request body as UTF-8 and deserializes it into a string dictionary before
        /// the token is checked. The "start" and "end" keys are required: a missing key throws
        /// KeyNotFoundException, and an unparsable date throws from Convert.ToDateTime. "pulDen"
        /// and "duvod" are optional and stay null when absent.
        /// </summary>
        public string InsertVacation()
        {
            var body = WebOperationContext.Current.IncomingRequest;
            var request = System.Text.Encoding.UTF8.GetString(System.ServiceModel.OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            var body_content = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(request);

            string token = GetTokenFromHeader();
            OperationContractStart ocs = new OperationContractStart();
            OnOperationContractStart(token, ref ocs);
            if (ocs.Error)
                return ocs.ErrorText;

            var currentUser = ocs.User;
            // Here os_cislo keeps its nullable type, so it is not read with .Value as in the other
            // endpoints. Globals.Zastupovany replaces it when it is nonzero, so a request can be
            // filed for the person being stood in for.
            var os_cislo = ocs.Os_cislo;
            if (Globals.Zastupovany != 0)
                os_cislo = Globals.Zastupovany;

            var od = Convert.ToDateTime(body_content["start"]);
            var do_ = Convert.ToDateTime(body_content["end"]);
            string pulDen = null;
            if (body_content.ContainsKey("pulDen") && body_content["pulDen"] != null)
                pulDen = body_content["pulDen"];
            string duvod = null;
            if (body_content.ContainsKey("duvod") && body_content["duvod"] != null)
                duvod = body_content["duvod"];

            // Looks up the employment in force on the vacation start date. VychoziPlatnyPomerDatum
            // is given the start date with a zero time part, and the first returned row supplies
            // CisloPom.
            KSWebAPI_Parameters param = new KSWebAPI_Parameters();
            param.ItemGroup = "PracovniPomery";
            param.Items = "CisloPom";
            param.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " }]";
            param.JsonOptions = "[{\"VychoziPlatnyPomerDatum\": \"" + od.ToString("yyyy-MM-dd 000000") + "\" }]";
            DataTable dt_cisloPom = null;
            try
            {
                dt_cisloPom = GetDataRequest(param, currentUser);
            }
            catch (Exception error)
            {
                KSWebAPI_Response resp = _ProcessException(error, currentUser);
                return new JavaScriptSerializer().Serialize(resp);
            }

            // When no employment is found, this exception is thrown outside any try block. It
            // therefore leaves the method instead of being returned as a serialized
            // _ProcessException response, and OnOperationContractEnd is not reached.
            short cislo_pom = -1;
            if (dt_cisloPom.Rows.Count > 0)
                cislo_pom = Convert.ToInt16(dt_cisloPom.Rows[0]["CisloPom"]);
            else
            {
                throw new Exception("Zaměstnanec nemá platný poměr");
            }


            param = new KSWebAPI_Parameters();
            param.ItemGroup = "PozadavkyDovolena";

            // All values are sent as strings. The dates use DateTime.ToString() in the current
            // culture format, and VyriditDo is set to the vacation start date.
            var additional_data = new Dictionary<string, string>();
            additional_data.Add("OsCislo", os_cislo.ToString());
            additional_data.Add("CisloPom", cislo_pom.ToString());
            additional_data.Add("PulDen", pulDen == null ? null : pulDen);
            additional_data.Add("DatumOd", od.ToString());
            additional_data.Add("DatumDo", do_.ToString());
            additional_data.Add("Duvod", duvod);
            additional_data.Add("VyriditDo", od.ToString());

            var json_additional_data = new JavaScriptSerializer().Serialize(additional_data);

            param.JsonChangeData = json_additional_data;
            // The insert goes through _ProcessRequest with OperationType.Insert. Its response
            // object is serialized as it is, without setting StatusCode here.
            var response = _ProcessRequest(param, OperationType.Insert, currentUser);

            OnOperationContractEnd();
            return new JavaScriptSerializer().Serialize(response);

        }
    }
}
