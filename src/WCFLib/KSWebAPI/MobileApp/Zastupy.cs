/*
 * Serves substitution records for a deputy number, matched against Zastupce: those he may switch
 * on, the one switched on now, and switching one on or off. Permissions come from the
 * ZastupPovoleni item group and switched-on substitutions from ZastupZapnuti with Indik 2. Both
 * pass through _filterAktivni, which keeps only rows whose CasOd/CasDo window contains the current
 * time. All reads go through func_dataRequest and writes through func_dataInsert, so the class
 * keeps no state of its own. zapnoutZastup reuses getPovoleneZastupy as its check, and callers of
 * GetAktivniZastupDataTable treat its first row as the active substitution.
 */
using AlriDor.AS.WCF;
using AlriDor.Extensions;
using AlriDor.KSDataAPI;
using AlriDor.PB.DataStore;
using AlriDor.Prava;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Web.Script.Serialization;

namespace WCFLib.KSWebAPI.MobileApp
{
    internal class Zastupy
    {
        /// <summary>
        /// Gives " 7 " as 7 and non-numeric or overflowing text as null, so ids from the caller
        /// always form a valid JSON value.
        /// </summary>
        private static string _toJsonNumber(string value)
        {
            long number;
            return long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number) ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null";
        }
        /// <summary>
        /// Expects a four-digit year, month and day, a space, then hours, minutes and seconds
        /// without separators. Any other text, including an empty one from DBNull, makes ParseExact
        /// throw a FormatException.
        /// </summary>
        private static DateTime _convertToDateTime(string datetimeStr)
        {
            return DateTime.ParseExact(datetimeStr, "yyyy-MM-dd HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Both bounds are strict: a row starting exactly now, or ending exactly now, is dropped.
        /// An open CasDo means no end. Rows go into a schema clone that replaces the caller's table
        /// through ref.
        /// </summary>
        private static void _filterAktivni(ref System.Data.DataTable zastupy)
        {
            System.Data.DataTable aktivniZastupy = zastupy.Clone();
            foreach (DataRow row in zastupy.Rows)
            {
                if (Convert.IsDBNull(row["CasDo"]))
                {
                    if (_convertToDateTime(row["CasOd"].ToString()) < DateTime.Now)
                    {
                        aktivniZastupy.ImportRow(row);
                    }
                }
                else
                {
                    DateTime dateOd = _convertToDateTime(row["CasOd"].ToString());
                    DateTime dateDo = _convertToDateTime(row["CasDo"].ToString());
                    if (dateOd < DateTime.Now && dateDo > DateTime.Now) { aktivniZastupy.ImportRow(row); }
                }
            }
            zastupy = aktivniZastupy.Copy();
        }
        public static System.Data.DataTable GetAktivniZastupDataTable(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "ZastupZapnuti";
            kSWebAPI_Parameters.Items = "Indik, Id, IdPmZastupovany, IdPmZastupce, Zastupovany, Zastupce, CasOd, CasDo, RoleId, Uziti, Oznameni";
            // Indik 2 selects switched-on substitutions where this number is the deputy.
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Zastupce\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }, \"and\", {\"Item\": \"Indik\", \"Operator\": \"=\", \"Value\": 2 }]";
            var dt_zastup = func_dataRequest(kSWebAPI_Parameters, verification);
            _filterAktivni(ref dt_zastup);
            // Null, not an empty table, signals that nothing is active. That lets callers test for
            // null and then read Rows[0] safely.
            if (DataStore.RowCount(dt_zastup) == 0) { return null; }
            return dt_zastup;
        }
        public static string GetAktivniZastup(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest, Func<string>getPermisions)
        {
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "ZastupZapnuti";
            kSWebAPI_Parameters.Items = "Indik, Id, IdPmZastupovany, IdPmZastupce, Zastupovany, Zastupce, CasOd, CasDo, RoleId, Uziti, Oznameni";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Zastupce\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() 
                                                     + " }, \"and\", {\"Item\": \"Indik\", \"Operator\": \"=\", \"Value\": 2 }]";
            var dt_zastup = func_dataRequest(kSWebAPI_Parameters, verification);
            // Only the window check narrows the rows. Everything below enriches just the first
            // remaining row.
            _filterAktivni(ref dt_zastup);
            if (DataStore.RowCount(dt_zastup) == 0) { return null; }

            dt_zastup.Columns.Add("ZastupovanyJmeno", typeof(string));
            dt_zastup.Columns.Add("ZastupovanyPrijmeni", typeof(string));
            dt_zastup.Columns.Add("Ui_permissions", typeof(string));

            // Without a represented person number, the name and permission columns stay DBNull.
            if (!Convert.IsDBNull(dt_zastup.Rows[0]["Zastupovany"]))
            {
                kSWebAPI_Parameters = new KSWebAPI_Parameters();
                kSWebAPI_Parameters.ItemGroup = "KmenoveUdaje";
                kSWebAPI_Parameters.Items = "OsCislo, Prijmeni, Jmeno";
                kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + dt_zastup.Rows[0]["Zastupovany"].ToString() + " }]";
                var dt_result = func_dataRequest(kSWebAPI_Parameters, verification);

                // A found person fills the names. Ui_permissions is filled only in this branch,
                // from getPermisions when RoleId is set and with an empty string otherwise. A
                // missing person leaves all three columns DBNull.
                if (DataStore.RowCount(dt_result) != 0)
                {
                    var row = dt_result.Rows[0];
                    dt_zastup.Rows[0]["ZastupovanyJmeno"] = row.Field<string>("Jmeno");
                    dt_zastup.Rows[0]["ZastupovanyPrijmeni"] = row.Field<string>("Prijmeni");


                    if (!Convert.IsDBNull(dt_zastup.Rows[0]["RoleId"]))
                    {
                        dt_zastup.Rows[0]["Ui_permissions"] = getPermisions();
                    }
                    else
                    {
                        dt_zastup.Rows[0]["Ui_permissions"] = "";
                    }
                }
            }




            return new KSData(APIType.WebAPI).GetJson(dt_zastup, DateFormatHandling.MicrosoftDateFormat);
        }
        public static string getPovoleneZastupy(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest)
        {
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters
            {
                ItemGroup = "PracovniPomery",
                Items = "IdPracmist",
                JsonOptions = "{\"VychoziPlatnyPomerDatum\":\"" + DateTime.Now.Date.ToString("yyyy-MM-dd HHmmss") + "\"}",
                JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }]"
            };

            // Uses the workplace from the employment valid today. Without such an employment or
            // workplace only the deputy's own permissions are selected.
            System.Data.DataTable dt_pPomer = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            // IdPracmist is text here so it can be spliced into the criteria below as is, or left
            // out when null.
            string idPracmist = DataStore.RowCount(dt_pPomer) != 0 && !Convert.IsDBNull(dt_pPomer.Rows[0]["IdPracmist"]) ? Convert.ToString(dt_pPomer.Rows[0]["IdPracmist"]) : null;

            kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "ZastupPovoleni";
            kSWebAPI_Parameters.Items = "Id, Zastupovany, Zastupce, CasOd, CasDo, RoleId, IdPmZastupovany, Indik";
            // With a workplace the criteria read ((Zastupce=me and (Indik=1 or Indik=3)) or
            // (IdPmZastupce=workplace and Indik=3)) and Uziti=null. Without one only the first
            // branch stays.
            kSWebAPI_Parameters.JsonSearchCriteria = "[" +
            "   [" +
            "       [" +
            "           { \"Item\": \"Zastupce\", \"Operator\": \"=\", \"Value\": " + adc_os_cislo.ToString() + " }," +
            "            \"and\", [" +
            "                       {\"Item\": \"Indik\", \"Operator\": \"=\", \"Value\": 1 }," +
            "                        \"or\", {\"Item\": \"Indik\", \"Operator\": \"=\", \"Value\": 3 }" +
            "                    ]" +
            "       ]" +
            (idPracmist == null ? "" : "," +
            "\"or\"," +
            "        [" +
            "          { \"Item\": \"IdPmZastupce\", \"Operator\": \"=\", \"Value\": " + idPracmist + " }," +
            "           \"and\"," +
            "  {\"Item\": \"Indik\", \"Operator\": \"=\", \"Value\": 3 }" +
            "       ]") +
            "   ], \"and\"," +
            "    {\"Item\": \"Uziti\", \"Operator\": \"=\", \"Value\": null }" +
            "]";


            System.Data.DataTable dt_povoleneZastupy = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);
            // Only permissions whose time window contains now are offered.
            _filterAktivni(ref dt_povoleneZastupy);

            kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "KmenoveUdaje";
            kSWebAPI_Parameters.Items = "OsCislo, Prijmeni, Jmeno";
            kSWebAPI_Parameters.JsonSearchCriteria = "[";
            bool nultapolozka = true;
            // Builds an OR list of represented person numbers, for example
            // [{OsCislo=5},"or",{OsCislo=9}]. If no row has one, the criteria become an empty [].
            foreach (DataRow row in dt_povoleneZastupy.Rows)
            {

                if (!Convert.IsDBNull(row["Zastupovany"]))
                {
                    if (nultapolozka)
                    {
                        nultapolozka = false; kSWebAPI_Parameters.JsonSearchCriteria += "{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + row["Zastupovany"]?.ToString() + " }";
                    }
                    else
                    {
                        kSWebAPI_Parameters.JsonSearchCriteria += ", \"or\", { \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + row["Zastupovany"]?.ToString() + " }";
                    }
                }
            }
            kSWebAPI_Parameters.JsonSearchCriteria += "]";
            System.Data.DataTable dt_ZastupovaneKmeneObj = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);

            kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "PracovniMista";
            kSWebAPI_Parameters.Items = "IdPracmist, NazPracmist";
            kSWebAPI_Parameters.JsonSearchCriteria = "[";
            nultapolozka = true;
            // The same OR list is built for represented workplaces, taken from IdPmZastupovany.
            foreach (DataRow row in dt_povoleneZastupy.Rows)
            {
                if (!Convert.IsDBNull(row["IdPmZastupovany"]))
                {
                    if (nultapolozka)
                    {
                        nultapolozka = false; kSWebAPI_Parameters.JsonSearchCriteria += "{ \"Item\": \"IdPracmist\", \"Operator\": \"=\", \"Value\": " + row["IdPmZastupovany"]?.ToString() + " }";
                    }
                    else
                    {
                        kSWebAPI_Parameters.JsonSearchCriteria += ", \"or\", { \"Item\": \"IdPracmist\", \"Operator\": \"=\", \"Value\": " + row["IdPmZastupovany"]?.ToString() + " }";
                    }
                }

            }
            kSWebAPI_Parameters.JsonSearchCriteria += "]";
            System.Data.DataTable dt_ZastupovanePracmistaObj = func_dataRequest.Invoke(kSWebAPI_Parameters, verification);

            // The active switched-on substitution is needed to mark the matching permission with
            // Aktivni.
            System.Data.DataTable dt_aktZastup = GetAktivniZastupDataTable(adc_os_cislo, verification, func_dataRequest);

            dt_povoleneZastupy.Columns.Add("ZastupovanyJmeno", typeof(string));
            dt_povoleneZastupy.Columns.Add("ZastupovanyPrijmeni", typeof(string));
            dt_povoleneZastupy.Columns.Add("PmZastupovanyNazev", typeof(string));
            dt_povoleneZastupy.Columns.Add("RoleName", typeof(string));
            dt_povoleneZastupy.Columns.Add("Aktivni", typeof(bool));

            // MaxLength applies to text columns. It is raised so the converted timestamps assigned
            // in the loop fit before ChangeColumnDataType retypes both columns.
            dt_povoleneZastupy.Columns["CasDo"].MaxLength = 30;
            dt_povoleneZastupy.Columns["CasOd"].MaxLength = 30;

            foreach (DataRow row in dt_povoleneZastupy.Rows)
            {
                DataRow aktivniZastup = dt_aktZastup != null && DataStore.RowCount(dt_aktZastup) != 0 ? dt_aktZastup.Rows[0] : null;
                // A permission counts as active when its Zastupovany and Zastupce, compared as
                // text, equal those of the first active switched-on row. Rows are never matched by
                // Id.
                if (aktivniZastup != null && row["Zastupovany"].ToString() == aktivniZastup["Zastupovany"].ToString() && row["Zastupce"].ToString() == aktivniZastup["Zastupce"].ToString())
                {
                    row["Aktivni"] = true;
                }
                else { row["Aktivni"] = false; }
                // CasOd is replaced by its parsed value. CasDo is replaced only when present,
                // since an open end stays DBNull.
                row["CasOd"] = _convertToDateTime(row["CasOd"].ToString());
                if (!Convert.IsDBNull(row["CasDo"]))
                {
                    row["CasDo"] = _convertToDateTime(row["CasDo"].ToString());
                }

                string indicator = Convert.ToString(row["Indik"]);
                // Indik 1 rows get the represented person's names and Indik 3 rows the represented
                // workplace name. A lookup that finds nothing leaves the columns DBNull.
                if (indicator == "1")
                {
                    var kmenoveUdaje = dt_ZastupovaneKmeneObj.AsEnumerable().FirstOrDefault(udaje => Convert.ToInt32(udaje["OsCislo"]) == Convert.ToInt32(row["Zastupovany"]));
                    if (kmenoveUdaje != null)
                    {
                        row["ZastupovanyJmeno"] = kmenoveUdaje.Field<string>("Jmeno");
                        row["ZastupovanyPrijmeni"] = kmenoveUdaje.Field<string>("Prijmeni");
                    }
                }
                else if (indicator == "3")
                {
                    var pracmisto = dt_ZastupovanePracmistaObj.AsEnumerable().FirstOrDefault(pracMisto => Convert.ToInt32(pracMisto["IdPracmist"]) == Convert.ToInt32(row["IdPmZastupovany"]));
                    if (pracmisto != null)
                    {
                        row["PmZastupovanyNazev"] = pracmisto.Field<string>("NazPracmist");
                    }
                }

                if (!Convert.IsDBNull(row["RoleId"]))
                {
                    // The role name comes from PravaAkce.GetRoleName and only for rows with a
                    // RoleId.
                    row["RoleName"] = PravaAkce.GetRoleName(Convert.ToInt32(row["RoleId"]));
                }
            }
            dt_povoleneZastupy.ChangeColumnDataType("CasDo", typeof(DateTime));
            dt_povoleneZastupy.ChangeColumnDataType("CasOd", typeof(DateTime));
            // After the retyping, both time columns serialize as Microsoft-format dates.
            return new KSData(APIType.WebAPI).GetJson(dt_povoleneZastupy, DateFormatHandling.MicrosoftDateFormat);
        }
        /// <summary>
        /// Switches on a permitted substitution. It first checks that the Id is one that
        /// getPovoleneZastupy offers this deputy (valid now, unused, his own or his workplace's),
        /// and returns null if not. It then inserts the represented and deputy numbers into
        /// ZastupZapnuti, and the represented workplace for a workplace permission.
        /// </summary>
        public static KSWebAPI_Response zapnoutZastup(decimal adc_os_cislo, string verification, string zastup_id, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest, Func<KSWebAPI_Parameters, OperationType, string, KSWebAPI_Response> func_dataInsert)
        {
            // Both sides are normalized, so zastup_id "007" matches a permission with Id 7.
            // Non-numeric input becomes "null" and matches nothing.
            if (!Newtonsoft.Json.Linq.JArray.Parse(getPovoleneZastupy(adc_os_cislo, verification, func_dataRequest)).Any(zastup => Convert.ToString((long)zastup["Id"]) == _toJsonNumber(zastup_id)))
                return null;
            KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
            kSWebAPI_Parameters.ItemGroup = "ZastupPovoleni";
            kSWebAPI_Parameters.Items = "Indik, Id, IdPmZastupovany, IdPmZastupce, Zastupovany, Zastupce, CasOd, CasDo, RoleId, Uziti, Oznameni";
            kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + _toJsonNumber(zastup_id) + " }]";
            // The permission row is read again directly by Id to get the represented number or
            // workplace for the insert.
            var dt_povoleny_zastup = func_dataRequest(kSWebAPI_Parameters, verification);
            if (DataStore.RowCount(dt_povoleny_zastup) != 0)
            {
                DataRow dr_row = dt_povoleny_zastup.Rows[0];
                kSWebAPI_Parameters = new KSWebAPI_Parameters();
                kSWebAPI_Parameters.ItemGroup = "ZastupZapnuti";
                JavaScriptSerializer ser = new JavaScriptSerializer();


                System.Collections.Generic.Dictionary<string, decimal> dict = new System.Collections.Generic.Dictionary<string, decimal>
                {
                    { "Zastupce", adc_os_cislo }
                };
                // A workplace permission names the represented workplace instead of a person.
                foreach (string zastupovany in new[] { "Zastupovany", "IdPmZastupovany" })
                    if (!Convert.IsDBNull(dr_row[zastupovany]))
                        dict.Add(zastupovany, Convert.ToInt32(dr_row[zastupovany]));
                // JavaScriptSerializer writes the dictionary as a flat object, for example
                // {"Zastupce":12,"Zastupovany":34}. CasOd, CasDo and RoleId are not sent.
                string json = ser.Serialize(dict);
                kSWebAPI_Parameters.JsonChangeData = json;
                var resp = func_dataInsert(kSWebAPI_Parameters, OperationType.Insert, verification);
                // The response's Data is emptied before being returned to the caller.
                resp.Data = "";
                return resp;
            }
            return null;
        }
        public static KSWebAPI_Response vypnoutZastup(decimal adc_os_cislo, string verification, Func<KSWebAPI_Parameters, string, System.Data.DataTable> func_dataRequest, Func<KSWebAPI_Parameters, OperationType, string, KSWebAPI_Response> func_dataInsert)
        {
            // Only the first active switched-on row is deleted, by its Id. With none active, null
            // is returned and nothing is sent.
            System.Data.DataTable dt_aktZastup = GetAktivniZastupDataTable(adc_os_cislo, verification, func_dataRequest);
            if (dt_aktZastup != null)
            {
                DataRow drRow = dt_aktZastup.Rows[0];
                KSWebAPI_Parameters kSWebAPI_Parameters = new KSWebAPI_Parameters();
                kSWebAPI_Parameters.ItemGroup = "ZastupZapnuti";
                kSWebAPI_Parameters.JsonSearchCriteria = "[{ \"Item\": \"Id\", \"Operator\": \"=\", \"Value\": " + drRow["Id"].ToString() + " }]";
                return func_dataInsert(kSWebAPI_Parameters, OperationType.Delete, verification);
            }
            return null;
        }
    }
}
