/*
 * Reads attendance data for one person and one employment relation (cislo_pom) from the
 * Dochazka2024 item group and returns it as JSON: the passages of a single day, or a whole month
 * together with the terminal code buttons. When cislo_pom is negative, denniData and mesicniData
 * look it up with Prac_pom.Platny_Pomer_Den for the requested date, and throw if it is still
 * negative afterwards. Both of them go through _getData, which always asks for the month
 * containing the date and reads the Data column of the first row returned.
 */
using AlriDor.Dochazka;
using System.Web.Script.Serialization;
using WCFLib.KSWebAPI.MobileApp.models;
using System;
using System.Collections.Generic;
using System.Data;
using AlriDor.AS.WCF;
using AlriDor;
using AlriDor.Funkce;
using AlriDor.PB.DataStore;
using AlriDor.KSDataAPI;
using AlriDor.Extensions;
using Newtonsoft.Json;

namespace WCFLib.KSWebAPI.MobileApp
{
    class Dochazka
    {
        public static DataTable getDochKod(Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest)
        {
            return new DataTable();
        }

        /// <summary>
        /// Loads the whole month through _getData, picks the DenD4 entry whose Den matches the
        /// requested date, and maps each of its passages to a DochazkaPruchod (code, code name,
        /// time). JavaScriptSerializer writes dates as "\/Date(milliseconds)\/".
        /// </summary>
        public static string denniData(string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, DateTime datum, decimal os_cislo, short cislo_pom = -1)
        {
            DateTime denniDatum = datum.Date;

            // The default -1 means "not given"; Platny_Pomer_Den writes the relation valid on that
            // day into cislo_pom through ref.
            if (cislo_pom < 0)
                Prac_pom.Platny_Pomer_Den(os_cislo, denniDatum, ref cislo_pom);

            if (cislo_pom < 0)
                throw new Exception(string.Format("Pro os. číslo {0} se nepodařilo zjistit číslo poměru", os_cislo));

            ResultD4 res = _getData(verification, func_dataRequest, os_cislo, cislo_pom, denniDatum);

            DenD4 den = res.Data.Find(x => x.Den.Date == denniDatum.Date);
            List<DochazkaPruchod> pruchody = new List<DochazkaPruchod>();
            foreach (var pruchod in den.Pruchody)
            {
                pruchody.Add(new DochazkaPruchod(pruchod.Kod, pruchod.KodNazev, pruchod.Cas));
            }
            return new JavaScriptSerializer().Serialize(pruchody);
        }

        /// <summary>
        /// omezeniPoctu of -1 means no limit; otherwise at most omezeniPoctu named buttons come
        /// back. Rows with a null name are skipped and do not count.
        /// </summary>
        public static List<DochazkaTerminalButton> GetTerminalButtons(Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, decimal os_cislo, short cislo_pom, int omezeniPoctu = 15)
        {
            var dt = AlriDor.Ciselniky.CisDchKody.KodyTerminal(os_cislo, cislo_pom);

            var buttons = new List<DochazkaTerminalButton>();
            var i = 0;
            foreach (DataRow r in dt.Rows)
            {
                if (r["nazev"] != DBNull.Value)
                {
                    // Only named rows are counted: with the default limit of 15, the 16th named
                    // row stops the loop, whatever number of unnamed rows came before it.
                    if (omezeniPoctu != -1)
                    {
                        if (i >= omezeniPoctu)
                            break;
                        i++;
                    }

                    var button = new DochazkaTerminalButton();

                    var name = (string)r["nazev"];
                    // Spaces become line breaks, so "A B" is shown as "A\nB" on the button.
                    button.Nazev = name?.Replace(' ', '\n');
                    button.Zkratka = Convert.ToString(r["zkratka"]);
                    // Colours are stored without the leading "#"; "FF0000" becomes "#FF0000", and
                    // a null or empty value leaves the colour unset.
                    if (r["barva_back"] != DBNull.Value && !string.IsNullOrEmpty(r["barva_back"].ToString()))
                    {
                        button.BackgroundColor = "#" + r["barva_back"].ToString();
                    }
                    if (r["barva_fore"] != DBNull.Value && !string.IsNullOrEmpty(r["barva_fore"].ToString()))
                    {
                        button.ForegroundColor = "#" + r["barva_fore"].ToString();
                    }
                    button.Kod = Convert.ToInt32(r["kod"]);
                    buttons.Add(button);
                }
            }

            return buttons;
        }

        public static string mesicniData(string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, DateTime datum, decimal os_cislo, short cislo_pom = -1)
        {
            DateTime mesicniDatum = datum.Date;

            if (cislo_pom < 0)
                Prac_pom.Platny_Pomer_Den(os_cislo, mesicniDatum, ref cislo_pom);

            if (cislo_pom < 0)
                throw new Exception(string.Format("Pro os. číslo {0} se nepodařilo zjistit číslo poměru", os_cislo));

            // Moved to the first day of the month, so any date in the month yields the same
            // period.
            mesicniDatum = new DateTime(mesicniDatum.Year, mesicniDatum.Month, 1);

            ResultD4 res = _getData(verification, func_dataRequest, os_cislo, cislo_pom, mesicniDatum);

            var ksData = new KSData(APIType.WebAPI);
            var values = new Dictionary<string, object>
            {
                {  "DochazkaData",  res },
                {  "TerminalKody",  GetTerminalButtons(func_dataRequest, os_cislo, cislo_pom, -1) }
            };

            return ksData.GetJson<Dictionary<string, object>>(values, DateFormatHandling.MicrosoftDateFormat);
        }

        private static ResultD4 _getData(string verification, Func<KSWebAPI_Parameters, string, DataTable> func_dataRequest, decimal os_cislo, short cislo_pom, DateTime obdobi)
        {
            DateTime obdobiPrvni = obdobi.PrvniDen();
            KSWebAPI_Parameters webApiParams = new KSWebAPI_Parameters();
            webApiParams.ItemGroup = "Dochazka2024";
            webApiParams.Items = "OsCislo, CisloPom, Obdobi, Data";
            webApiParams.JsonSearchCriteria = "";
            // Written with single quotes and then switched to double quotes, giving e.g.
            // {"CisloPom": 1, "OsCislo": 42, "Obdobi": "yyyy-MM-01"}. The request is expected to
            // return at least one row, and its Data field must already hold a ResultD4.
            webApiParams.JsonOptions = ("{ 'CisloPom': " + cislo_pom.ToString() + ", 'OsCislo': " + os_cislo.ToString() + ", 'Obdobi': '" + obdobiPrvni.ToString("yyyy-MM-dd") + "'}").ReplaceAll("'","\"");
            return func_dataRequest(webApiParams, verification).Rows[0].Field<ResultD4>("Data");
        }
    }
}
