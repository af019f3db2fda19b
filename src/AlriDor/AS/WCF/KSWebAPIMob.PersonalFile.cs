/*
 * Serves a signed-in employee's own data to a mobile client as JSON strings. GetHomeData,
 * GetMyFileData and GetMyPomery each start the same way. They read a token from the request header
 * and pass it to OnOperationContractStart, and if that reports an error they return its text.
 * Otherwise they run GetDataRequest queries scoped to the personal number the start step returns,
 * add readable texts from code-list queries in memory, and wrap the result in a KSWebAPI_Response.
 * An exception from any query is turned into a response by _ProcessException and returned
 * serialized. GetKmenoveUdaje is a shared helper that returns the master-data table with added
 * text columns; GetMyFileData uses it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Policy;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using AlriDor;
using AlriDor.Ciselniky;
using AlriDor.Extensions;
using AlriDor.KSDataAPI;
using Newtonsoft.Json;
using WCFLib.KSWebAPI;
 

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        /// <summary>
        /// Builds the home-screen summary: net pay and its period, the name of the employee's
        /// workplace, and the requested, approved and remaining leave. The anonymous object is
        /// serialized into response.Data, and then the whole response is serialized again, so the
        /// client receives Data as a JSON string inside the outer JSON.
        /// </summary>
        public string GetHomeData() {
            string token = GetTokenFromHeader();
            OperationContractStart start = new OperationContractStart();
            // The start step fills the struct through ref. Its ErrorText is returned as it is, not
            // wrapped in a KSWebAPI_Response.
            OnOperationContractStart(token, ref start);
            if (start.Error)
            {
                return start.ErrorText;
            }
            string verification = start.User;
            // The personal number goes into the criteria strings without quotes, so the service
            // compares it as a number.
            string os_cislo = start.Os_cislo.ToString();

            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = "KumulacePoVyuctovani";
            parameters.Items = "Cista,Datum";
            // Asks for the accumulation row whose Datum equals Globals.AktObdobi, written as
            // yyyy-MM-dd, for this personal number.
            parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo + " },\"and\",{ \"Item\": \"Datum\", \"Operator\": \"=\", \"Value\": \"" + Globals.AktObdobi.ToString("yyyy-MM-dd") + "\" }]";

            DataTable dtKum=null;
            // try-catch, aby se pri pripadne nekorektni parametrizaci vratil "serverovsky" chybovy stav, ne "500" Internal server error
            try
            {
                dtKum = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            }
            // Falls back one month when the current period has no row or any row has a null Cista.
            // There is only one fallback. If the previous month is also empty, cista stays zero
            // and predch_vypocetkum stays null. Select on an empty table returns an empty array,
            // so the order of the two checks does not matter.
            if (dtKum.Select("Cista is null").Length > 0 || dtKum.Rows.Count==0) {
                parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo + " },\"and\",{ \"Item\": \"Datum\", \"Operator\": \"=\", \"Value\": \"" + Globals.AktObdobi.AddMonths(-1).ToString("yyyy-MM-dd") + "\" }]";
                try
                {
                    dtKum = GetDataRequest(parameters, verification);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
                }
            }
            decimal cista = default(decimal);
            DateTime? predch_vypocetkum = null;
            if (dtKum.Rows.Count > 0){
                // Only the first row is read. A null Cista, which is still possible after the
                // fallback, becomes zero.
                cista = dtKum.Rows[0]["Cista"] == DBNull.Value ? decimal.Zero : Convert.ToDecimal(dtKum.Rows[0]["Cista"]);
                predch_vypocetkum = Convert.ToDateTime(dtKum.Rows[0]["Datum"]);
            }

            // The same parameters object is reused. ItemGroup, Items and JsonSearchCriteria are
            // overwritten, and JsonOptions is set here for the first time.
            parameters.ItemGroup = "PracovniPomery";
            parameters.Items = "CisloPom,PovFunkce";
            // The format string holds the literal digits 000000 after the date, because '0' is not
            // a date-format specifier and is copied as is.
            parameters.JsonOptions = "{\"VychoziPlatnyPomerDatum\":\"" + DateTime.Now.Date.ToString("yyyy-MM-dd 000000") + "\"}";
            // Keeps relations of this person that started on or before
            // Globals.AktObdobi.PosledniDen() and whose DatumUkonc is on or after the period date
            // or equals the text "NULL". In effect these are relations overlapping the period,
            // open-ended ones included.
            parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo + " },\"and\",[{ \"Item\": \"DatumNastupu\", \"Operator\": \"<=\", \"Value\": \"" + Globals.AktObdobi.PosledniDen().ToString("yyyy-MM-dd") + "\" },\"and\",[{ \"Item\": \"DatumUkonc\", \"Operator\": \">=\", \"Value\": \"" + Globals.AktObdobi.ToString("yyyy-MM-dd") + "\" },\"or\",{ \"Item\": \"DatumUkonc\", \"Operator\": \"=\", \"Value\": \"NULL\" }]]]";
            DataTable dtPomer = null;
            try
            {
                dtPomer = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            }
            decimal zustatekDOZ = default(decimal);
            decimal schvalenoDOZ = default(decimal);
            decimal zazadanoDOZ = default(decimal);
            string povFunkce = string.Empty;
            // Only the first matching relation is used. With no relation, povFunkce stays empty
            // and all three leave values stay zero.
            if (dtPomer.Rows.Count > 0)
            {
                // PovFunkce holds a workplace number, which is then looked up in PracovniMista to
                // get its name.
                string pracMistoCislo = Convert.ToString(dtPomer.Rows[0]["PovFunkce"]).SafeString().Trim();
                // A fresh parameters object drops the VychoziPlatnyPomerDatum option that was set
                // for PracovniPomery.
                parameters = new KSWebAPI_Parameters();
                parameters.ItemGroup = "PracovniMista";
                parameters.Items = "CisPracmist,NazPracmist";
                parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("CisPracmist", "=", pracMistoCislo);

                DataTable dtPraMisto = null;
                try
                {
                    dtPraMisto = GetDataRequest(parameters, verification);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
                }
                // Filters again in memory on exact string equality with the trimmed number. If
                // nothing matches, FirstOrDefault yields null, so povFunkce serializes as null
                // rather than an empty string.
                povFunkce = dtPraMisto.AsEnumerable().Where(aa => aa.Field<string>("CisPracmist") == pracMistoCislo).Select(aa => aa.Field<string>("NazPracmist")).FirstOrDefault();
                // The relation number narrows the leave query to that one relation in the current
                // period.
                short cislopom = Convert.ToInt16(dtPomer.Rows[0]["CisloPom"]);
                parameters = new KSWebAPI_Parameters();
                parameters.ItemGroup = "Dovolena";
                parameters.Items = "Zustatek, PozZazadano, PozSchvaleno, PozZustatek";
                parameters.JsonOptions = "{\"ZdrojDovolenaNaZotav\": true}";
                parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo + " },\"and\",{ \"Item\": \"CisloPom\", \"Operator\": \"=\", \"Value\": " + cislopom.ToString() + " },\"and\",{ \"Item\": \"Datum\", \"Operator\": \"=\", \"Value\": \"" + Globals.AktObdobi.ToString("yyyy-MM-dd") + "\" }]";

                try
                {
                    // dtKum is reused for the leave table. Net pay and its date were already
                    // copied out, so overwriting the table loses nothing.
                    dtKum = GetDataRequest(parameters, verification);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
                }
                if (dtKum.Rows.Count > 0)
                {
                    // Only the Poz* columns feed the response, each read through SafeDecimal.
                    zustatekDOZ = dtKum.Rows[0]["PozZustatek"].SafeDecimal();
                    schvalenoDOZ = dtKum.Rows[0]["PozSchvaleno"].SafeDecimal();
                    zazadanoDOZ = dtKum.Rows[0]["PozZazadano"].SafeDecimal();
                }

            }

            // The property names of the anonymous object become the JSON keys the client sees.
            // JavaScriptSerializer writes the nullable date in its /Date(...)/ form.
            var obj = new { povFunkce, cista, predch_vypocetkum, zustatekDOZ, zazadanoDOZ, schvalenoDOZ };
            var response = new KSWebAPI_Response();
            response.Data = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(obj);
            response.StatusCode = "200";
            OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response);

        }

        /// <summary>
        /// Loads master data for one personal number, or with no personal-number filter when
        /// adc_os_cislo is null. It fills five text columns row by row. Nothing here catches
        /// exceptions, so query failures propagate to the caller. Each row can trigger up to two
        /// more requests, for the insurer and the centre.
        /// </summary>
        public DataTable GetKmenoveUdaje(string verification, decimal? adc_os_cislo, string jsonOptions)
        {
            KSWebAPI_Parameters parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = "KmenoveUdaje";
            parameters.JsonOptions = jsonOptions;
            parameters.Items = "OsCislo, Jmeno, Prijmeni, Titul, TitulZa, RodneJmeno, RodneCislo, MistoNarozeni, RodinStav, KmenStr, DatumNastupu, DatumVystupu, TrUlice, TrCislo, MistoTrv, PscTrv, PostaTrv, PrUlice, PrCislo, MistoPrech, PscPrech, PostaPrech, ZdravPoj";
            // When no number is given, JsonSearchCriteria is left unset, so this method applies no
            // filter of its own.
            if (adc_os_cislo.HasValue)
            {
                parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("OsCislo", "=", adc_os_cislo.ToString());
            }
            var dtKm = GetDataRequest(parameters, verification);
            // The text columns are added after the fetch, so they are filled only locally and
            // never requested from the service.
            dtKm.Columns.Add("TrvaleBydliste", typeof(string));
            dtKm.Columns.Add("PrechodneBydliste", typeof(string));
            dtKm.Columns.Add("ZP_text", typeof(string));
            dtKm.Columns.Add("RodinStav_text", typeof(string));
            dtKm.Columns.Add("KmenStr_text", typeof(string));
            
            for (int i = 0; i < dtKm.Rows.Count; i++)
            {
                string ulice = dtKm.Rows[i]["TrUlice"].SafeString("").Trim();
                string cislo = dtKm.Rows[i]["TrCislo"].SafeString("").Trim();
                string misto = dtKm.Rows[i]["MistoTrv"].SafeString("").Trim();
                // Joins street and number with a space and the town after a comma; for example
                // "Main", "5", "Town" gives "Main 5, Town". If all three parts come back empty,
                // the separators remain and the result is " , ".
                dtKm.Rows[i]["TrvaleBydliste"] = ulice + " " + cislo + ", " + misto;

                ulice = dtKm.Rows[i]["PrUlice"].SafeString("").Trim();
                cislo = dtKm.Rows[i]["PrCislo"].SafeString("").Trim();
                misto = dtKm.Rows[i]["MistoPrech"].SafeString("").Trim();
                dtKm.Rows[i]["PrechodneBydliste"] = ulice + " " + cislo + ", " + misto;

                if (dtKm.Rows[i]["ZdravPoj"] != DBNull.Value)
                {
                    // The insurer code is looked up by Cislo. ZP_text becomes "code name" only
                    // when a row with a non-null Nazev is found; otherwise it stays DBNull.
                    int cislo_zdr_pojsn = Convert.ToInt32(dtKm.Rows[i]["ZdravPoj"]);
                    parameters = new KSWebAPI_Parameters();
                    parameters.ItemGroup = "ZdravotniPojistovny";
                    parameters.Items = "Cislo,Nazev";
                    parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("Cislo", "=", cislo_zdr_pojsn.ToString());

                    var dtZPojst = GetDataRequest(parameters, verification);
                    if (dtZPojst.Rows.Count > 0)
                    {
                        if (dtZPojst.Rows[0]["Nazev"] != DBNull.Value)
                        {
                            dtKm.Rows[i]["ZP_text"] = string.Format("{0} {1}", cislo_zdr_pojsn, dtZPojst.Rows[0]["Nazev"]);
                        }
                    }
                }
                if (dtKm.Rows[i]["RodinStav"] != DBNull.Value)
                {
                    // Marital status text comes from the local code list CisRodinnyStav, without a
                    // service request.
                    string rodStav = dtKm.Rows[i]["RodinStav"].SafeString("");
                    //vyhledání ciselniku.
                    dtKm.Rows[i]["RodinStav_text"] = AlriDor.Ciselniky.CisRodinnyStav.CelyNazev(rodStav);
                }
                if (dtKm.Rows[i]["KmenStr"] != DBNull.Value)
                {
                    string kmenstr = dtKm.Rows[i]["KmenStr"].SafeString("");
                    parameters = new KSWebAPI_Parameters();
                    parameters.ItemGroup = "Strediska";
                    parameters.Items = "Nazev";
                    parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("Str", "=", kmenstr);
                    var dtStr = GetDataRequest(parameters, verification);
                    // If Strediska has no row for the code, the raw centre code is used as the
                    // text.
                    string kmenstr_text = kmenstr;
                    if (dtStr.Rows.Count > 0)
                    {
                        kmenstr_text = Convert.ToString(dtStr.Rows[0]["Nazev"]);
                    }
                    dtKm.Rows[i]["KmenStr_text"] = kmenstr_text;
                }
            }
            return dtKm;
        }

        /// <summary>
        /// Assembles the personal file. Fields of the master-data row sit at the top level of one
        /// JSON object, next to education, contacts, languages and notes. The object is built by
        /// string concatenation, not by one serializer call.
        /// </summary>
        public string GetMyFileData()
        {            
            string token = GetTokenFromHeader();
            OperationContractStart start = new OperationContractStart();
            OnOperationContractStart(token, ref start);
            if (start.Error)
            {
                return start.ErrorText;
            }
            string verification = start.User;
            // Unlike GetHomeData, this reads Os_cislo.Value, which throws outside any try block if
            // the nullable holds no value.
            decimal os_cislo = start.Os_cislo.Value;

            KSWebAPI_Parameters parameters;
            // This KSData instance is used only to turn result tables into JSON through GetJson.
            var ksdata = new KSData(APIType.WebAPI, "");

            DataTable dt_personal = null;
            try
            {
                // Passing the personal number restricts the table to this person.
                // dt_personal.Rows[0] is read later, so at least one row is expected.
                dt_personal = GetKmenoveUdaje(verification, os_cislo, string.Empty);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };
            
            parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = "Kontakty";
            parameters.Items = "OsCislo, Hodnota, Specifikace";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("OsCislo", "=", os_cislo);
            DataTable dt_kontakt = null;
            try
            {
                dt_kontakt = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };

            // The Kontakty parameters object is reused, and all three fields used here are
            // overwritten.
            parameters.ItemGroup = "Vzdelani";
            parameters.Items = "OsCislo, Stupen, RokUkonc,  Zamereni";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("OsCislo", "=", os_cislo);
            DataTable dt_vzdelani = null;
            try
            {
                dt_vzdelani = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };

            // Stupen_text is created before the code-list lookup so that the loop below can write
            // into it.
            dt_vzdelani.Columns.Add("Stupen_text", typeof(string));
            // stupeň vzělání textově
            parameters = new KSWebAPI_Parameters();
            parameters.ItemGroup = "CiselnikStupnuVzdelani";
            parameters.Items = "Stupen,Vyznam";
            // Every Stupen value, nulls and duplicates included, goes into one criteria set joined
            // with "or". One code-list request then serves all education rows.
            List<string> criteria_list = (from DataRow my in dt_vzdelani.AsEnumerable() select my.Field<string>("Stupen")).ToList();
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(criteria_list, "Stupen", "=", "or");
            DataTable dt_ciselnik_vzdel = null;
            try
            {
                dt_ciselnik_vzdel = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };

            foreach (DataRow row_vzdel in dt_vzdelani.Rows)
            {
                if (row_vzdel["Stupen"] != DBNull.Value)
                {
                    string stupen = row_vzdel["Stupen"].SafeString().Trim();
                    // The trimmed code is compared with the untrimmed code-list value. The text is
                    // "code meaning"; for example code "A" with meaning "B" gives "A B". If there
                    // is no match, stv is null and the text becomes "A ".
                    string stv = dt_ciselnik_vzdel.AsEnumerable().Where(aa => aa.Field<string>("Stupen") == stupen).Select(aa => aa.Field<string>("Vyznam")).FirstOrDefault();
                    row_vzdel["Stupen_text"] = stupen + " " + stv;
                }
            }
            // Education and contacts use ISO dates, while GetMyPomery uses the Microsoft date
            // format.
            string json_vzdel = ksdata.GetJson(dt_vzdelani, DateFormatHandling.IsoDateFormat);

            string json_kontakt = ksdata.GetJson(dt_kontakt, DateFormatHandling.IsoDateFormat);

            // The parameters object still holds the CiselnikStupnuVzdelani query, so all three
            // fields are reset here.
            parameters.ItemGroup = "JazykoveZnalosti";
            parameters.Items = "OsCislo, Jazyk, Stupen, DruhZkousky";
            parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get("OsCislo", "=", os_cislo);
            DataTable dt_jazykym = null;            
            try
            {
                dt_jazykym = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };
            // Both text columns are added before the row check, so they exist even when the person
            // has no language rows.
            dt_jazykym.Columns.Add("Stupen_text", typeof(string));
            dt_jazykym.Columns.Add("Jazyk_text", typeof(string));
            // With no language rows, both code-list requests are skipped and the text columns stay
            // empty.
            if (dt_jazykym?.Rows.Count > 0)
            {
                criteria_list = (from DataRow my in dt_jazykym.AsEnumerable() select my.Field<string>("Stupen")).ToList();
                parameters.ItemGroup = "StupneJazZnalosti";
                parameters.Items = "Cislo,Vyznam";
                parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(criteria_list, "Cislo", "=", "or");
                DataTable dt_ciselnik_jaz_stupen = null;
                try
                {
                    dt_ciselnik_jaz_stupen = GetDataRequest(parameters, verification);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
                };
                foreach (DataRow row_jaz in dt_jazykym.Rows)
                {
                    if (row_jaz["Stupen"] != DBNull.Value)
                    {
                        string stupen = row_jaz["Stupen"].SafeString().Trim();
                        // Here the code-list Cislo is trimmed before the comparison. Stupen_text
                        // receives only the meaning, without the code prefix used for education.
                        string stv = dt_ciselnik_jaz_stupen.AsEnumerable().Where(aa => aa.Field<string>("Cislo").Trim() == stupen).Select(aa => aa.Field<string>("Vyznam")).FirstOrDefault();
                        row_jaz["Stupen_text"] = stv;
                    }
                }

                criteria_list = (from DataRow my in dt_jazykym.AsEnumerable() select my.Field<string>("Jazyk")).ToList();
                parameters.ItemGroup = "CiselnikJazyku";
                parameters.Items = "Jazyk,Nazev";
                parameters.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(criteria_list, "Jazyk", "=", "or");
                DataTable dt_ciselnik_jaz = null;
                try
                {
                    dt_ciselnik_jaz = GetDataRequest(parameters, verification);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
                };
                foreach (DataRow row_jaz in dt_jazykym.Rows)
                {
                    if (row_jaz["Jazyk"] != DBNull.Value)
                    {
                        string jazyk = row_jaz["Jazyk"].SafeString().Trim();
                        // Language names are matched the same way, on trimmed Jazyk codes, and
                        // Jazyk_text gets only Nazev.
                        string jz = dt_ciselnik_jaz.AsEnumerable().Where(aa => aa.Field<string>("Jazyk").Trim() == jazyk).Select(aa => aa.Field<string>("Nazev")).FirstOrDefault();
                        row_jaz["Jazyk_text"] = jz;
                    }
                }

            }
            string json_jazyky = ksdata.GetJson(dt_jazykym, DateFormatHandling.IsoDateFormat);            

            parameters.ItemGroup = "Poznamky";
            parameters.Items = "Hlavicka,Obsah";
            // Selects notes for this person whose ProgJmeno is EVIDENCE or POMERY, grouped as
            // OsCislo and (EVIDENCE or POMERY).
            parameters.JsonSearchCriteria = "[[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() +" }],\"and\",[ { \"Item\": \"ProgJmeno\", \"Operator\": \"=\", \"Value\": \"EVIDENCE\" }, \"OR\", { \"Item\": \"ProgJmeno\", \"Operator\": \"=\", \"Value\": \"POMERY\" }]]";
            
            DataTable dt_poznamky = null;
            try
            {
                dt_poznamky = GetDataRequest(parameters, verification);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            };

            string json_poznamky = ksdata.GetJson(dt_poznamky, DateFormatHandling.IsoDateFormat);

            // Maps every column of the first master-data row to its value, the five added text
            // columns included. The result becomes the top-level fields of the combined object.
            var dictionary = dt_personal.Rows[0].Table.Columns.Cast<DataColumn>()
            .ToDictionary(col => col.ColumnName, col => dt_personal.Rows[0][col.ColumnName]);
            string json_osobni = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(dictionary);
            // Serializing the master-data row gives one JSON object; stripping only its outer
            // braces lets its fields be spliced into the combined object built next, while braces
            // inside field values are kept.
            json_osobni = json_osobni.Substring(1, json_osobni.Length - 2);

            // The GetJson outputs are inserted as raw JSON text, so each must already be valid
            // JSON. The result looks like {...master fields..., "Vzdelani":..., "Kontakty":...,
            // "Jazyky":..., "Poznamky":...}.
            string user_data = "{" + json_osobni + ",\"Vzdelani\":" + json_vzdel + ",\"Kontakty\":" + json_kontakt + ",\"Jazyky\":" + json_jazyky + ",\"Poznamky\":" + json_poznamky + "}";

            var response = new KSWebAPI_Response();            
            // Data carries finished JSON text. Serializing the response then escapes it, so the
            // client must parse Data a second time.
            response.Data = user_data;
            response.StatusCode = "200";
            OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response);

        }

        /// <summary>
        /// Returns the employee's employment relations from GetPomery, with an empty options
        /// string, as JSON in Data.
        /// </summary>
        public string GetMyPomery()
        {
            string token = GetTokenFromHeader();
            OperationContractStart start = new OperationContractStart();
            OnOperationContractStart(token, ref start);
            if (start.Error)
            {
                return start.ErrorText;
            }
            string verification = start.User;
            decimal os_cislo = start.Os_cislo.Value;

            var ksdata = new KSData(APIType.WebAPI, "");

            DataTable dt_pomery=null;
            try
            {
                // The call sits inside try, so any exception from GetPomery becomes a processed
                // error response rather than escaping the operation.
                dt_pomery = GetPomery(verification, os_cislo, string.Empty);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response response_catch = _ProcessException(ex, verification);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response_catch);
            }

            // Json.NET's MicrosoftDateFormat writes dates as \/Date(milliseconds)\/, unlike the
            // ISO dates in GetMyFileData.
            string json_pomery = ksdata.GetJson(dt_pomery, DateFormatHandling.MicrosoftDateFormat);

            var response = new KSWebAPI_Response();
            response.Data = json_pomery;
            response.StatusCode = "200";
            OnOperationContractEnd();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(response);

        }
    }    
}
