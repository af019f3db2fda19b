/*
 * Builds answers about Vyveska records for one employee number: a JSON list, a JSON detail, and
 * tables holding a record's document or image data. Each public method first uses
 * Globals.Zastupovany in place of the given number when it is non-zero. Each method also requires
 * a VyveskaZamestnanci row linking that number to the record, and reads the Vyveska item group
 * only with Publikovat = 1. The link rows decide which records can be seen and supply the Precteno
 * and Zobrazeno values merged into the results. Criteria are JSON text built by concatenation, and
 * caller-supplied ids pass through _toJsonNumber first.
 */
using System;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using Newtonsoft.Json;
using System.Linq;
using AlriDor.Extensions;
using AlriDor.PB.DataStore;
using AlriDor;
using System.Data;

namespace WCFLib.KSWebAPI.MobileApp
{

    internal class Vyvesky
    {
        /// <summary>
        /// Turns caller text into a JSON number literal. NumberStyles.Integer allows surrounding
        /// whitespace and a leading sign, so " +42 " becomes 42. Text that is not a whole number,
        /// or overflows long, becomes the literal null, which keeps the criteria string well
        /// formed.
        /// </summary>
        private static string _toJsonNumber(string value)
        {
            long number;
            return long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null";
        }
        /// <summary>
        /// Keeps rows whose DatumOd is on or before today's midnight, and whose DatumDo is either
        /// null or on or after it. DatumOd must never be null, because Field&lt;DateTime&gt; cannot
        /// return null. An empty table is left untouched.
        /// </summary>
        private static void _filterByTodayDate(ref System.Data.DataTable vyvesky)
        {
            System.DateTime datumDnes = DateTime.Now.Date;
            if (vyvesky.Rows.Count > 0)
            {
                var vyveskyFilter = vyvesky.AsEnumerable().Where(row => (!Convert.IsDBNull(row["DatumDo"]) && row.Field<DateTime>("DatumOd") <= datumDnes && row.Field<DateTime>("DatumDo") >= datumDnes) || (Convert.IsDBNull(row["DatumDo"]) && row.Field<DateTime>("DatumOd") <= datumDnes));
                // CopyToDataTable throws on an empty sequence, hence the Any check. Clear removes
                // the rows but keeps the columns, so the caller can still add Precteno and
                // Zobrazeno afterwards.
                if (vyveskyFilter.Any())
                {
                    vyvesky = vyveskyFilter.CopyToDataTable();
                }
                else { vyvesky.Clear(); }
            }
        }
        public static string getVyveskyList(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            // While Globals.Zastupovany is non-zero, every query in this method runs for that
            // number instead of the caller's.
            if (Globals.Zastupovany != 0)
            {
                adc_os_cislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();

            kSWebAPI_Parameters.ItemGroup = "VyveskaZamestnanci";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }]";
            kSWebAPI_Parameters.Items = "IdVyveska, OsCislo, Precteno, Zobrazeno";

            // The link rows come first because they decide which Vyveska ids are requested at all.
            // They also carry the read and displayed flags merged in below.
            System.Data.DataTable dt_cteno = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            System.Data.DataTable dt = null;

            if (dt_cteno.Rows.Count > 0)
            {
                // For link ids 3 and 8 this builds [[{Id=3},"or",{Id=8}],"and",[{Publikovat=1}]].
                // The first id is written without the leading "or", which is why nultapolozka is
                // tracked.
                string filter_vyvesky = "[[";
                bool nultapolozka = true;
                foreach (System.Data.DataRow row in dt_cteno.Rows)
                {
                    if (nultapolozka)
                    {
                        nultapolozka = false; filter_vyvesky += "{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + Convert.ToString(row["IdVyveska"]) + " }";
                    }
                    else
                    {
                        filter_vyvesky += ",\"or\",{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + Convert.ToString(row["IdVyveska"]) + " }";
                    }
                }
                filter_vyvesky += "], \"and\", [{ \"Item\": \"Publikovat\", \"Operator\": \"=\", \"Value\": 1 }]]";

                kSWebAPI_Parameters = new KSWebAPI_Parameters();
                kSWebAPI_Parameters.ItemGroup = "Vyveska";
                kSWebAPI_Parameters.Items = "Id, Nadpis, Text, PriponaDok, DatumDo, DatumOd";
                kSWebAPI_Parameters.JsonSearchCriteria = filter_vyvesky;

                dt = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);

                // Date filtering runs before the extra columns are added. The table may be
                // replaced by a copy here, and the columns must exist on the table that is
                // returned.
                _filterByTodayDate(ref dt);

                dt.Columns.Add("Precteno", typeof(string));
                dt.Columns.Add("Zobrazeno", typeof(string));

                foreach (System.Data.DataRow rowVyveska in dt.Rows)
                {
                    // Both ids are compared as Int32, so numeric text that differs only in form
                    // still matches. A record whose link row is not found keeps DBNull in both new
                    // columns.
                    System.Data.DataRow row_precteno = dt_cteno.AsEnumerable().FirstOrDefault(precteno => Convert.ToInt32(precteno["IdVyveska"].ToString()) == Convert.ToInt32(rowVyveska["Id"].ToString()));
                    if (row_precteno != null)
                    {
                        rowVyveska["Precteno"] = row_precteno.Field<string>("Precteno");
                        rowVyveska["Zobrazeno"] = row_precteno.Field<string>("Zobrazeno");
                    }
                }
            }
            else
            {
                // With no link rows, the employee gets an empty table with no columns rather than
                // a query for all records.
                dt = new System.Data.DataTable();
            }

            // Dates are written in Newtonsoft's Microsoft format, for example \/Date(ticks)\/.
            return new KSData(APIType.WebAPI).GetJson(dt, DateFormatHandling.MicrosoftDateFormat);
        }
        public static string getVyveskaDetail(decimal adc_os_cislo, string verification, string id_vyveska, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            if (Globals.Zastupovany != 0)
            {
                adc_os_cislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            // The record is read first, and only a published record with the exact normalized id
            // is considered.
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(id_vyveska) + " }, \"AND\", { \"Item\": \"Publikovat\", \"Operator\": \"=\", \"Value\": 1 }]";
            kSWebAPI_Parameters.ItemGroup = "Vyveska";
            kSWebAPI_Parameters.Items = "Id, Nadpis, Tlacitko, Text";
            System.Data.DataTable dt = null;

            dt = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            if (dt.Rows.Count > 0)
            {
                kSWebAPI_Parameters = new KSWebAPI_Parameters();
                kSWebAPI_Parameters.ItemGroup = "VyveskaZamestnanci";
                kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }, \"and\" ,{ \"Item\": \"IdVyveska\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(id_vyveska) + " }]";
                kSWebAPI_Parameters.Items = "IdVyveska, OsCislo, Precteno, Zobrazeno";

                System.Data.DataTable dt_cteno = null;

                dt_cteno = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
                // Flags are copied from the first link row onto the first record row. Without a
                // link row the record rows are cleared but the columns stay, so the JSON describes
                // an empty result.
                if (dt_cteno.Rows.Count > 0)
                {
                    dt.Columns.Add("Precteno", typeof(string));
                    dt.Columns.Add("Zobrazeno", typeof(string));

                    dt.Rows[0].SetField<string>("Precteno", dt_cteno.Rows[0].Field<string>("Precteno"));
                    dt.Rows[0].SetField<string>("Zobrazeno", dt_cteno.Rows[0].Field<string>("Zobrazeno"));

                }
                else { dt.Clear(); }

            }

            return new KSData(APIType.WebAPI).GetJson(dt, DateFormatHandling.MicrosoftDateFormat);

        }
        public static System.Data.DataTable getVyveskaDokument(decimal adc_os_cislo, string verification, string id_vyveska, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            if(Globals.Zastupovany != 0)
            {
                adc_os_cislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "VyveskaZamestnanci";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }, \"and\" ,{ \"Item\": \"IdVyveska\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(id_vyveska) + " }]";
            kSWebAPI_Parameters.Items = "IdVyveska, OsCislo, Precteno, Zobrazeno";

            System.Data.DataTable dt = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);

            // No link between the employee and this record means no document, before the document
            // data is ever requested.
            if (DataStore.RowCount(dt) == 0) { return null; }

            kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "Vyveska";
            kSWebAPI_Parameters.Items = "DataDok, PriponaDok, Id";
            // The Doc2Pdf option is passed through to the data request as given.
            kSWebAPI_Parameters.JsonOptions = "[{\"Doc2Pdf\": \"true\" }]";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(id_vyveska) + " }, \"AND\", { \"Item\": \"Publikovat\", \"Operator\": \"=\", \"Value\": 1 }]";

            System.Data.DataTable dt_result = null;

            dt_result = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            // Matching compares the Id's text with the raw id_vyveska, not the normalized one. So
            // "15" matches Id 15, while " 15" passes the query but matches nothing here and yields
            // null.
            var dt_row = dt_result.AsEnumerable().Where(aa => aa.Field<int>("Id").ToString() == id_vyveska);
            if (dt_row.Count() > 0)
            {
                // Single expects exactly one matching row. The table is returned only when its
                // DataDok fails the IsNullOrEmpty check, otherwise null.
                if (!dt_row.Select(aa => aa.Field<string>("DataDok")).Single().IsNullOrEmpty())
                {
                    // Id is dropped after matching, so the caller receives DataDok and PriponaDok
                    // only.
                    dt_result.Columns.Remove("Id");
                    return dt_result;
                }
                else { return null; }

            }
            return null;
        }
        /// <summary>
        /// Works like getVyveskaDokument, but reads DataImg and PriponaImg and sends no Doc2Pdf
        /// option.
        /// </summary>
        public static System.Data.DataTable getVyveskaImage(decimal adc_os_cislo, string verification, string id_vyveska, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            if (Globals.Zastupovany != 0)
            {
                adc_os_cislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "VyveskaZamestnanci";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " +
                                                     adc_os_cislo.ToString() +
                                                     " }, \"and\" ,{ \"Item\": \"IdVyveska\", \"Operator\": \"=\", \"Value\": " +
                                                     _toJsonNumber(id_vyveska) + " }]";

            kSWebAPI_Parameters.Items = "IdVyveska, OsCislo, Precteno, Zobrazeno";
            System.Data.DataTable dt = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            
            if (DataStore.RowCount(dt) == 0) { return null; }

            kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "Vyveska";
            kSWebAPI_Parameters.Items = "DataImg, Id, PriponaImg";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(id_vyveska) + " }, \"AND\", { \"Item\": \"Publikovat\", \"Operator\": \"=\", \"Value\": 1 }]";

            System.Data.DataTable dt_result = null;
           
            dt_result = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            // The same text comparison as for documents applies, so the id must be given in
            // exactly the Id's own text form.
            var dt_row = dt_result.AsEnumerable().Where(aa => aa.Field<int>("Id").ToString() == id_vyveska);
            if (dt_row.Count() > 0)
            {
                // A matched row with empty image data yields null, just like a missing row.
                if (!dt_row.Select(aa => aa.Field<string>("DataImg")).Single().IsNullOrEmpty())
                {
                    dt_result.Columns.Remove("Id");
                    return dt_result;
                }
                else { return null; }

            }
            return null;
        }
    }
}
