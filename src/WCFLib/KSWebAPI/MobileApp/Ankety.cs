/*
 * Serves survey data (Ankety rows) to the mobile app: a list of the surveys the caller still has
 * to fill in, one survey's image, its detail with questions and options, and the storing of
 * submitted answers. All data is read or written through the injected func_dataRequest and
 * func_process_req delegates. getAnkety, getAnketaImage and insertAnketaOdpovedi accept only
 * surveys that _getNevyplneneAnketyUzivatele returns for the caller, and every read passes through
 * _filterByTodayDate, so only surveys valid today are exposed. _getParsedAnketaDetail builds the
 * question and option tree once: getAnketaDetail serializes it, and insertAnketaOdpovedi uses it
 * as the rule set for checking answers before one insert into AnketyZamestnanci.
 */
using AlriDor;
using AlriDor.AS.WCF;
using AlriDor.Extensions;
using AlriDor.KSDataAPI;
using AlriDor.PB.DataStore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace WCFLib.KSWebAPI.MobileApp
{
    class Ankety
    {
        /// <summary>
        /// Limit on the trimmed length of a "text" answer: 500 characters pass, 501 make
        /// insertAnketaOdpovedi answer 400.
        /// </summary>
        const int MAX_TEXT_LENGTH = 500;

        /// <summary>
        /// Keeps rows with DatumOd on or before today and DatumDo either null or on or after today,
        /// so a survey that ended yesterday is dropped and one with no end date stays. The table is
        /// passed by ref because CopyToDataTable produces a new table that has to replace the
        /// caller's reference.
        /// </summary>
        private static void _filterByTodayDate(ref DataTable ankety)
        {
            // The server's local date with the time cut off; a DatumDo of today with any time part
            // is still >= this value, so the survey stays visible for the whole of its last day.
            var datumDnes = DateTime.Now.Date;
            if (ankety.Rows.Count > 0) {
                var filteredRows = from row in ankety.AsEnumerable()
                                   where (!Convert.IsDBNull(row["DatumDo"]) && row.Field<DateTime>("DatumOd") <= datumDnes && row.Field<DateTime>("DatumDo") >= datumDnes) ||
                                              (Convert.IsDBNull(row["DatumDo"]) && row.Field<DateTime>("DatumOd") <= datumDnes)
                                   select row;
                // CopyToDataTable throws on an empty sequence, hence the Any check. When nothing
                // matches, the rows are cleared in place and the columns stay, so callers can
                // still test RowCount.
                if (filteredRows.Any())
                    ankety = filteredRows.CopyToDataTable();
                else
                    ankety.Clear();
            }
        }

        /// <summary>
        /// Shape of one entry in the JSON array that getAnkety returns.
        /// </summary>
        class AnketaListItem
        {
            public int Id { get; set; }
            public string Nazev { get; set; }
            public string Text { get; set; }
            public DateTime DatumOd { get; set; }
            public DateTime? DatumDo { get; set; }
            public bool Anonymni { get; set; }
            public string ImgPripona { get; set; }
        }

        /// <summary>
        /// Tree built by _getParsedAnketaDetail. getAnketaDetail returns it as JSON, and
        /// insertAnketaOdpovedi checks submitted answers against its Otazky and their Odpovedi.
        /// </summary>
        class AnketaItem
        {
            public int Id { get; set; }
            public string Nazev { get; set; }
            public DateTime DatumOd { get; set; }
            public DateTime? DatumDo { get; set; }
            public bool Anonymni { get; set; }
            public List<AnketaOtazkaItem> Otazky { get; set; }
        }

        class AnketaOtazkaItem
        {
            public int Id { get; set; }
            public string Nazev { get; set; }
            public bool Povinne { get; set; }
            public List<AnketaOdpovedItem> Odpovedi { get; set; }
        }

        /// <summary>
        /// Typ selects the check in insertAnketaOdpovedi: "text" values are length-checked and
        /// stored, and "radio" or "checkbox" values are stored only when true.
        /// </summary>
        class AnketaOdpovedItem
        {
            public int Id { get; set; }
            public string Nazev { get; set; }
            public string Typ { get; set; }
        }

        /// <summary>
        /// Request body read by insertAnketaOdpovedi, e.g. {"IdAnketa": 5, "Odpovedi":
        /// [{"IdOtazka": 1, "IdOdpoved": 3, "OdpovedHodnota": true}]}.
        /// </summary>
        class AnketaOdpovedi
        {
            [JsonProperty("IdAnketa")]
            public int IdAnketa { get; set; }

            [JsonProperty("Odpovedi")]
            public List<AnketaOdpoved> Odpovedi { get; set; }
        }

        class AnketaOdpoved
        {
            [JsonProperty("IdOtazka")]
            public int IdOtazka { get; set; }

            [JsonProperty("IdOdpoved")]
            public int IdOdpoved { get; set; }

            /// <summary>
            /// Typed as object so that one field can carry a JSON boolean for radio and checkbox
            /// options or a JSON string for text options; Json.NET gives a bool or a string here
            /// for those cases.
            /// </summary>
            [JsonProperty("OdpovedHodnota")]
            public object OdpovedHodnota { get; set; }
        }

        /// <summary>
        /// Returns the caller's AnketyVyplneni rows whose Vyplneno is exactly "n", or null rather
        /// than an empty table when there are none, so every caller tests for null. The number is
        /// spliced unquoted into the criteria JSON.
        /// </summary>
        public static DataTable _getNevyplneneAnketyUzivatele(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "AnketyVyplneni";
            webApiParams.Items = "IdAnkety, OsCislo, Vyplneno";
            webApiParams.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }]";
            DataTable dt = func_dataRequest(webApiParams, verification);
            // Exact, case-sensitive comparison: rows with "N" or a null Vyplneno count as filled
            // in and are excluded.
            var filteredRows = from anketa in dt.AsEnumerable() where anketa.Field<string>("Vyplneno") == "n" select anketa;
            if (filteredRows.Any())
                dt = filteredRows.CopyToDataTable();
            else
                dt = null;
            return dt;
        }

        /// <summary>
        /// Returns "[]" when Globals.Zastupovany is non-zero, when the caller has nothing left to
        /// fill in, or when none of those surveys is valid today; otherwise a JSON array of
        /// AnketaListItem.
        /// </summary>
        public static string getAnkety(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            var ksData = new KSData(APIType.MobilApp);

            if (Globals.Zastupovany != 0)
                return "[]";

            DataTable dt = _getNevyplneneAnketyUzivatele(adc_os_cislo, verification, func_dataRequest);
            if (dt == null)
                return "[]";

            // Joins one Id condition per unfilled survey with "OR"; ids 3 and 7 give [{ "Item":
            // "Id", ... "Value": 3 }, "OR", { "Item": "Id", ... "Value": 7 }].
            string jsonSearchCriteria = "[";
            bool firstItm = true;
            foreach (DataRow r in dt.Rows)
            {
                if (firstItm)
                    firstItm = false;
                else
                    jsonSearchCriteria += ", \"OR\", ";
                jsonSearchCriteria += "{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + r.Field<int>("IdAnkety").ToString() + " }";
            }
            jsonSearchCriteria += "]";

            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "Ankety";
            webApiParams.Items = "Id, Nazev, Text, DatumOd, DatumDo, Anonymni";
            webApiParams.JsonSearchCriteria = jsonSearchCriteria;

            DataTable ankety = func_dataRequest(webApiParams, verification);

            _filterByTodayDate(ref ankety);

            if (ankety.RowCount() == 0)
                return "[]";

            var items = new List<AnketaListItem>();
            foreach (DataRow anketa in ankety.Rows)
            {
                // Anonymni is stored as a string; only "a" maps to true, and any other value, null
                // included, gives false.
                var itm = new AnketaListItem
                {
                    Id = anketa.Field<int>("Id"),
                    Nazev = anketa.Field<string>("Nazev"),
                    Text = anketa.Field<string>("Text"),
                    DatumOd = anketa.Field<DateTime>("DatumOd"),
                    DatumDo = anketa.Field<DateTime?>("DatumDo"),
                    Anonymni = anketa.Field<string>("Anonymni") == "a"
                };
                items.Add(itm);
            }
            // Dates are written in the Microsoft JSON form "\/Date(milliseconds)\/".
            return ksData.GetJson<List<AnketaListItem>>(items, DateFormatHandling.MicrosoftDateFormat);
        }

        /// <summary>
        /// Returns a table with only ImgData and ImgPripona, or null when Globals.Zastupovany is
        /// non-zero, when the survey is not among the caller's unfilled ones, when it is not valid
        /// today, or when ImgData is null or empty. A non-numeric id_anketa makes Convert.ToInt32
        /// throw instead of returning null.
        /// </summary>
        public static DataTable getAnketaImage(decimal adc_os_cislo, string verification, string id_anketa, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            if (Globals.Zastupovany != 0)
                return null;

            DataTable dt = _getNevyplneneAnketyUzivatele(adc_os_cislo, verification, func_dataRequest);
            if (dt == null || dt.AsEnumerable().FirstOrDefault(anketa => anketa.Field<int>("IdAnkety") == Convert.ToInt32(id_anketa)) == null)
                return null;

            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "Ankety";
            // Id, DatumOd and DatumDo are fetched only for the Id match and the date filter, and
            // are removed again before returning.
            webApiParams.Items = "ImgData, Id, ImgPripona, DatumOd, DatumDo";
            webApiParams.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + Convert.ToInt32(id_anketa).ToString() + " }]";

            var ankety = func_dataRequest(webApiParams, verification);
            _filterByTodayDate(ref ankety);
            var img = from aa in ankety.AsEnumerable() where aa.Field<int>("Id") == Convert.ToInt32(id_anketa) select aa.Field<string>("ImgData");

            // Count() > 0 followed by Single() means exactly one row for the Id is expected;
            // Single throws when the query returns more than one.
            if (img.Count() > 0)
                if (!img.Single().IsNullOrEmpty()){
                    ankety.Columns.Remove("Id");
                    ankety.Columns.Remove("DatumOd");
                    ankety.Columns.Remove("DatumDo");
                    return ankety;
                }

            return null;
        }

        /// <summary>
        /// Returns null when id_anketa is not an integer or the survey is not valid today.
        /// Otherwise it makes two more queries, for questions and for options, and joins them in
        /// memory. The caller's fill state is not checked here.
        /// </summary>
        private static AnketaItem _getParsedAnketaDetail(string id_anketa, string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            int idAnketa;
            if (!int.TryParse(id_anketa, out idAnketa))
                return null;

            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "Ankety";
            webApiParams.Items = "Id, Nazev, Text, DatumOd, DatumDo, Anonymni, ImgPripona";
            webApiParams.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + idAnketa.ToString() + " }]";

            DataTable ankety = func_dataRequest(webApiParams, verification);

            _filterByTodayDate(ref ankety);

            if (ankety.RowCount() == 0)
                return null;

            // The query filters on a single Id, so only the first row is used.
            DataRow anketa = ankety.Rows[0];

            AnketaItem resItem = new AnketaItem
            {
                Id = anketa.Field<int>("Id"),
                Nazev = anketa.Field<string>("Nazev"),
                DatumOd = anketa.Field<DateTime>("DatumOd"),
                DatumDo = anketa.Field<DateTime?>("DatumDo"),
                Anonymni = anketa.Field<string>("Anonymni") == "a",
                Otazky = new List<AnketaOtazkaItem>()
            };

            // Reuses the same parameter object; all three fields are overwritten before each
            // request.
            webApiParams.ItemGroup = "AnketyOtazky";
            webApiParams.Items = "Id, IdAnkety, Nazev, Povinne";
            webApiParams.JsonSearchCriteria = "[{ \"Item\": \"IdAnkety\", \"Operator\": \"=\", \"Value\": " + idAnketa.ToString() + " }]";

            DataTable anketaOtazky = func_dataRequest(webApiParams, verification);

            webApiParams.ItemGroup = "AnketyOdpovedi";
            webApiParams.Items = "Id, IdAnkety, IdOtazky, Nazev, Typ";
            webApiParams.JsonSearchCriteria = "[{ \"Item\": \"IdAnkety\", \"Operator\": \"=\", \"Value\": " + idAnketa.ToString() + " }]";

            DataTable anketaOdpovedi = func_dataRequest(webApiParams, verification);

            // Options are attached to a question by matching IdOtazky in memory. A question
            // without options gets an empty list, and an option whose IdOtazky matches no question
            // is left out of the tree.
            foreach (DataRow otazka in anketaOtazky.Rows)
            {
                var otazkaItem = new AnketaOtazkaItem
                {
                    Id = otazka.Field<int>("Id"),
                    Nazev = otazka.Field<string>("Nazev"),
                    Povinne = otazka.Field<string>("Povinne") == "a",
                    Odpovedi = new List<AnketaOdpovedItem>()
                };

                var filteredOdpovedi = from odpoved in anketaOdpovedi.AsEnumerable()
                                       where odpoved.Field<int>("IdOtazky") == otazkaItem.Id
                                       select odpoved;

                foreach (var odpoved in filteredOdpovedi)
                {
                    AnketaOdpovedItem odpovedItem = new AnketaOdpovedItem
                    {
                        Id = odpoved.Field<int>("Id"),
                        Nazev = odpoved.Field<string>("Nazev"),
                        Typ = odpoved.Field<string>("Typ")
                    };
                    otazkaItem.Odpovedi.Add(odpovedItem);
                }
                resItem.Otazky.Add(otazkaItem);
            }

            return resItem;
        }

        /// <summary>
        /// When Globals.Zastupovany is non-zero, this returns the JSON of an empty AnketaItem (Id
        /// 0, null lists) rather than "[]". An invalid or out-of-date id reaches GetJson as null.
        /// </summary>
        public static string getAnketaDetail(decimal adc_os_cislo, string verification, string id_anketa, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            var ksData = new KSData(APIType.MobilApp);

            if (Globals.Zastupovany != 0)
                return ksData.GetJson<AnketaItem>(new AnketaItem(), DateFormatHandling.MicrosoftDateFormat);

            AnketaItem resItem = _getParsedAnketaDetail(id_anketa, verification, func_dataRequest);

            return ksData.GetJson<AnketaItem>(resItem, DateFormatHandling.MicrosoftDateFormat);
        }

        /// <summary>
        /// Checks the submitted answers against the survey definition and stores them in one
        /// insert. Returns 409 when the survey does not exist, is not valid today or is not one the
        /// caller has still to fill in, 400 when a rule fails, and 400 with ErrorCode 422 when
        /// nothing would be stored.
        /// </summary>
        public static KSWebAPI_Response insertAnketaOdpovedi(decimal adc_os_cislo, string verification, string requestBody, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, Func<KSWebAPI_Parameters, AlriDor.KSDataAPI.OperationType, string, KSWebAPI_Response> func_process_req)
        {
            var odpovedi = JsonConvert.DeserializeObject<AnketaOdpovedi>(requestBody);
            var anketa = _getParsedAnketaDetail(odpovedi.IdAnketa.ToString(), verification, func_dataRequest);
            DataTable nevyplnene = _getNevyplneneAnketyUzivatele(adc_os_cislo, verification, func_dataRequest);
            // A survey that exists and is valid today is still refused when it is not among the
            // caller's unfilled ones, so already-filled surveys get the same 409 as missing ones.
            if (nevyplnene == null || !nevyplnene.AsEnumerable().Any(r => r.Field<int>("IdAnkety") == odpovedi.IdAnketa))
                anketa = null;

            // Collects the insert rows as a JSON array; first decides whether a comma goes before
            // the next row.
            string jsondata = "[";
            bool first = true;

            KSWebAPI_Response response = new KSWebAPI_Response();

            if (anketa == null) 
            { 
                response.StatusCode = "409";
                return response;
            }

            foreach (AnketaOtazkaItem otazka in anketa.Otazky)
            {
                // Only answers aimed at a question of this survey are examined; an answer whose
                // IdOtazka matches none of them is never looked at and never stored.
                List<AnketaOdpoved> odpovediList = odpovedi.Odpovedi.FindAll(odpoved => odpoved.IdOtazka == otazka.Id);

                // A mandatory question counts as answered when at least one of its answers is bool
                // true or a string that is not blank after trimming: false, "   " or no answer at
                // all gives 400.
                if (otazka.Povinne)
                {
                    bool isFilled = false;
                    foreach (var odpoved in odpovediList)
                    {
                        if (odpoved.OdpovedHodnota?.GetType() == typeof(Boolean) && ((bool)odpoved.OdpovedHodnota) == true)
                        {
                            isFilled = true;
                            break;
                        }
                        else if (odpoved.OdpovedHodnota is string && (odpoved.OdpovedHodnota.ToString().Trim().Length > 0))
                        {
                            isFilled = true;
                            break;
                        }
                    }
                    if (!isFilled) 
                    {
                        response.StatusCode = "400";
                        return response;
                    }
                }

                // Reset for each question, so two true radio answers within one question give 400,
                // while one true radio in each of two questions is accepted.
                bool chkSelected = false;

                foreach (AnketaOdpoved odpoved in odpovediList)
                {
                    // Find returns null when the option id does not belong to this question; such an
                    // answer, or one without a value, rejects the whole submission.
                    var odpovedItem = otazka.Odpovedi.Find(o => o.Id == odpoved.IdOdpoved);
                    if (odpovedItem == null || odpoved.OdpovedHodnota == null)
                    {
                        response.StatusCode = "400";
                        return response;
                    }

                    if (odpovedItem.Typ == "radio" && ((bool)odpoved.OdpovedHodnota) == true)
                        if (!chkSelected)
                            chkSelected = true;
                        else
                        {
                            response.StatusCode = "400";
                            return response;
                        }

                    // Checked after trimming: 500 characters plus surrounding spaces pass, 501
                    // characters fail.
                    if (odpovedItem.Typ == "text" && odpoved.OdpovedHodnota.ToString().Trim().Length > MAX_TEXT_LENGTH)
                    {
                        response.StatusCode = "400";
                        return response;
                    }

                    // Blank text answers pass validation but add no row.
                    if (odpovedItem.Typ == "text" && odpoved.OdpovedHodnota.ToString().Trim().Length > 0)
                    {
                        if (first) { first = false; } else { jsondata += ","; }

                        // The single-quote Replace runs only on the fixed template pieces before
                        // concatenation, so apostrophes in the user's text are kept. The text
                        // itself is quoted and escaped by JsonConvert.ToString, giving e.g. {
                        // "IdOdpovedi": "3", "Odpoved": "ok", "OsCislo": 42 }.
                        jsondata += $"{{ 'IdOdpovedi': '{odpoved.IdOdpoved}', 'Odpoved': ".Replace("'", "\"") + JsonConvert.ToString(odpoved.OdpovedHodnota.ToString().Trim()) + $", 'OsCislo': {adc_os_cislo.ToString()} }}".Replace("'", "\"");
                    }
                    else if (odpovedItem.Typ == "radio" || odpovedItem.Typ == "checkbox")
                    {
                        // Radio and checkbox options that are false add no row; a true one is
                        // stored with an empty Odpoved.
                        if (((bool)odpoved.OdpovedHodnota) == true)
                        {
                            if (first) { first = false; } else { jsondata += ","; }

                            jsondata += $"{{ 'IdOdpovedi': '{odpoved.IdOdpoved}', 'OsCislo': {adc_os_cislo.ToString()}, 'Odpoved': '' }}".Replace("'", "\"");
                        }
                    }
                }
            }

            jsondata += "]";

            // An empty array means every answer was false or blank, so nothing is inserted; this
            // case is reported as 400 with ErrorCode 422.
            if (jsondata == "[]")
            {
                response.StatusCode = "400";
                response.ErrorCode = 422;
                return response;
            }

            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters
            {
                ItemGroup = "AnketyZamestnanci"
            };

            webApiParams.JsonChangeData = jsondata;

            // All rows go in one Insert request, and its response is returned unchanged.
            response = func_process_req(webApiParams, AlriDor.KSDataAPI.OperationType.Insert, verification);
            return response;
        }
    }
}
