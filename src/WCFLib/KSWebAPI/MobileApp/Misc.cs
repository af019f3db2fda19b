/*
 * Helpers shared by the mobile app endpoints: turning a table's first row into a dictionary,
 * parsing "MM-yyyy" period strings, and loading a person's employment relations that have not
 * ended before a given date. getAktPracovniPomery makes two requests through func_dataRequest, one
 * for the relations and one for the texts of their kinds, and then adds two text columns to the
 * relations table.
 */
using AlriDor;
using AlriDor.AS.WCF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace WCFLib.KSWebAPI.MobileApp
{
    class Misc {
        /// <summary>
        /// The table must have at least one row; only Rows[0] is read, and each column name becomes
        /// a key.
        /// </summary>
        public static Dictionary<string, object> dataTableToSingleRow(DataTable table)
        {
            var row = new Dictionary<string, object>();
            foreach (DataColumn dc in table.Columns)
            {
                row[dc.ColumnName] = table.Rows[0][dc];
            }
            return row;
        }

        /// <summary>
        /// Parses a month-year string into the first day of that month at midnight; any other
        /// layout makes ParseExact throw FormatException.
        /// </summary>
        public static DateTime parseObdobiString(string dateStr)
        {
            return DateTime.ParseExact(dateStr, "MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static DataTable getAktPracovniPomery(decimal os_cislo, string verification, DateTime datum, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, string additionalItems = "")
        {

            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "PracovniPomery";
            webApiParams.Items = "CisloPom, DruhPomJ";
            // Criteria: OsCislo equals os_cislo AND (DatumUkonc is NULL OR DatumUkonc >= datum).
            // Relations that ended before datum are left out, and the start date is not checked.
            webApiParams.JsonSearchCriteria = $"[{{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": {os_cislo.ToString()} }}, \"and\"," +
                $"[{{ \"Item\": \"DatumUkonc\", \"Operator\": \"=\", \"Value\": \"NULL\" }}, \"or\", {{ \"Item\": \"DatumUkonc\", \"Operator\": \">=\", \"Value\": \"{datum.ToString("yyyy-MM-dd")}\" }}]]";
            if (!string.IsNullOrEmpty(additionalItems))
                webApiParams.Items += ", " + additionalItems;

            DataTable dt = func_dataRequest(webApiParams, verification);
            // Added after the fetch and filled in the loop below; rows with a null DruhPomJ keep
            // both columns empty.
            dt.Columns.Add("DruhPomText", typeof(string));
            dt.Columns.Add("CisloDruhNazev", typeof(string));

            List<string> druhPom = dt.AsEnumerable().Select(aa => aa.Field<string>("DruhPomJ")).ToList();

            webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "DruhyPracPom";
            webApiParams.Items = "UzivDruh,Vyznam";
            // One lookup covers the DruhPomJ values of all relations, joined with "or", instead of
            // one request per relation.
            webApiParams.JsonSearchCriteria = JsonSearchCriteriaBuilder.Get(druhPom, "UzivDruh", "=", "or");

            DataTable dtDruhyPomer = func_dataRequest(webApiParams, verification);

            foreach (DataRow dr in dt.Rows)
            {
                // prirad text pomeru
                if (dr["DruhPomJ"] != DBNull.Value)
                {
                    var druh_pom_j_str = Convert.ToString(dr["DruhPomJ"]);
                    if (dtDruhyPomer.Rows.Count > 0)
                    {
                        // UzivDruh and DruhPomJ are both trimmed before the comparison, so values
                        // that differ only by padding still match.
                        dr["DruhPomText"] = dtDruhyPomer.AsEnumerable().Where(aa => aa.Field<string>("UzivDruh").Trim() == druh_pom_j_str.Trim()).Select(aa => aa.Field<string>("Vyznam")).FirstOrDefault();
                        // Builds a label such as "1/ A - text" from CisloPom 1, DruhPomJ "A" and
                        // the text found above.
                        dr["CisloDruhNazev"] = dr.Field<short>("CisloPom").ToString() + "/ " + dr.Field<string>("DruhPomJ") + " - " + dr.Field<string>("DruhPomText");
                    }
                }
            }
            return dt;
        }
    }
}
