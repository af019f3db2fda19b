/*
 * Implements mobile-service endpoints that read and insert request records of several kinds (the
 * Sluzc, Dovolena, Absence and ZmenaOsUdaju groups) and read notice-board (Vyvesky) items. A
 * typical call takes the token from the request header, lets OnOperationContractStart check it and
 * fill an OperationContractStart with the user name and personal number, and returns os.ErrorText
 * unchanged when Error is set. Queries are described by a KSWebAPI_Parameters (ItemGroup, Items,
 * JSON search criteria and options) and run through GetDataRequest under that user; the WCFLib
 * helpers receive GetDataRequest as a delegate, so they query through the same path. Results are
 * put into a KSWebAPI_Response with a string StatusCode and returned as serialized JSON.
 * Exceptions are turned into a response by _ProcessException. A nonzero Globals.Zastupovany
 * replaces the caller's number in some calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.ServiceModel.Configuration;
using System.Linq;
using System.Net.Cache;

using System.Net.Sockets;
using AlriDor.AS.WCF;
using System.Dynamic;
using System.Web;
using System.ServiceModel;
using System.Web.Security;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;

using Newtonsoft.Json;

using AlriDor.PB.DataStore;
using AlriDor.KSDataAPI;
using AlriDor.Extensions;

using System.Reflection.Emit;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using System.Web.Script.Serialization;

namespace AlriDor.AS.WCF
{
    public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
    {
        #region === pozadavky ===

        #region Pozadavek sluzebky

        /// <summary>
        /// Lists vehicles from the CestovniPrikazVozidla group for a date and time range. The
        /// personal numbers sent in OsCisla are built from the caller, the companions and the
        /// transport codes in druhy.
        /// </summary>
        public string GetPozadavekSluzcVozidlaRequests(string druhy, bool jen_dostupna, string spolucestujici, DateTime dat_od, String cas_od, DateTime dat_do, String cas_do)
        {
            string token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            // OnOperationContractStart fills os by ref. When Error is set, ErrorText is returned
            // as the whole result, without being wrapped in a KSWebAPI_Response.
            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_zamestnanec = os.Os_cislo.Value;

            string os_cislo_zam = "";

            // zpracování druhů doprav
            string[] druhy_arr = new string[0];
            // The codes come as a comma-separated list, for example "AUS,AUV". Null and an empty
            // string leave the array empty, so no code-based rule below applies.
            if (druhy != "" && druhy != null)
            {
                druhy_arr = druhy.Split(',');
            }

            // Companion personal numbers also come comma-separated: "12,34" gives [12, 34]. An
            // empty segment, as in "12,,34", makes Convert.ToDecimal throw, and since this runs
            // outside any try the exception leaves the method.
            decimal[] spolucestujici_arr = new decimal[0];
            if (spolucestujici != "" && spolucestujici != null)
            {
                spolucestujici_arr = spolucestujici.Split(',').Select(s => Convert.ToDecimal(s)).ToArray();
            }
            // je povoleno jen autovoz 
            // v tom případě se nemusí řešit vybraný zaměstnanec - musí jít vždy o samotnáho zaměstnance
            // pokud je ale vybraný jiný druh doplavy
            bool vyber_zam_povolen = false;
            // True as soon as any one of the three codes is present, so "AUS,AUV" gives true and
            // "AUS" gives false.
            if (druhy_arr.Length > 0)
                vyber_zam_povolen = druhy_arr.Contains("AUV") || druhy_arr.Contains("NAV") || druhy_arr.Contains("MOV");

            // Volba květiků
            if (!druhy_arr.Contains("AUC"))
            {
                // The caller's own number opens the list unless "AUC" is among the codes, in which
                // case the list starts empty.
                os_cislo_zam = id_zamestnanec.ToString();
            }

            // Pokud není povoleny volba jiného zaměstnance (nezvolen jiný druh dopravy - autovoz)
            if (!vyber_zam_povolen)
            {
                // Companions are appended only when vyber_zam_povolen is false. For caller 100 and
                // companions "12,34", the codes "AUS" give "100,12,34", "AUV" gives just "100",
                // and "AUC" alone gives "12,34". The comma is added only after a non-empty list,
                // so there is never a leading comma.
                foreach (decimal zam_id_param in spolucestujici_arr)
                {
                    if (os_cislo_zam.Length > 0)
                    {
                        os_cislo_zam += ",";
                    }
                    os_cislo_zam += zam_id_param.ToString();
                }
            }

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");

            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();

            kswebapi.ItemGroup = "CestovniPrikazVozidla";
            kswebapi.Items = "Spz, Nazev, CelyNazev";
            // With empty criteria, the filtering depends only on the options. The raw druhy string
            // is sent rather than the parsed array. In the date format the zeros are literal text,
            // so 2020-12-01 14:30 becomes "2020-12-01 000000", and the time of day travels
            // separately in CasOd and CasDo.
            kswebapi.JsonSearchCriteria = "";
            // {OsCisla: '', EvCislo: 0, SluzDruhyDopravy: '', SluzJenDostupneVozidla: false, DatumOd: '2020-12-01 020000', CasOd: '10:00', DatumDo: '2020-12-02 020000', CasDo: '12:00' }
            kswebapi.JsonOptions = JsonConvert.SerializeObject(new
            {
                OsCisla = os_cislo_zam ?? "",
                EvCislo = "0",
                SluzDruhyDopravy = druhy ?? "",
                SluzJenDostupneVozidla = jen_dostupna,
                DatumOd = dat_od.ToString("yyyy-MM-dd 000000"),
                CasOd = cas_od ?? "",
                DatumDo = dat_do.ToString("yyyy-MM-dd 000000"),
                CasDo = cas_do ?? ""
            });

            DataTable output_data;
            try
            {
                // GetDataRequest runs the query as the authenticated user. A failure is converted
                // by _ProcessException and returned as a serialized response body, not as a
                // service fault.
                output_data = GetDataRequest(kswebapi, user);
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            data.StatusCode = "200";
            // GetJson is called with MicrosoftDateFormat, so any date columns come out as
            // "\/Date(ms)\/" values in the payload.
            data.Data = ksdata.GetJson(output_data, DateFormatHandling.MicrosoftDateFormat);

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns the details of the vehicle identified by spz, together with a flag saying
        /// whether fuel may be drawn for a private vehicle (MozneCerpatPhmZSoukVuz).
        /// </summary>
        public string GetPozadavekSluzcVozidloInfoRequests(string spz)
        {
            string token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_zamestnanec = os.Os_cislo.Value;

            // These locals are passed by ref to NactiInfoOvozidle, which fills them before they
            // are read below.
            decimal zal = 0;
            decimal spotreba = 0;
            decimal cislo_firemni_karty = 0;
            decimal out_ev_cislo = 0;
            decimal out_cislo1 = 0;
            decimal out_cislo2 = 0;
            decimal out_cislo3 = 0;
            string out_nazev = "";
            string out_cely_nazev = "";
            string out_typ_dopravy = "";
            string out_os_cislo = "";

            try
            {
                AlriDor.Sluzebky.SlcVozidla.NactiInfoOvozidle(spz, ref out_ev_cislo, ref out_typ_dopravy, ref out_nazev, ref spotreba, ref zal, ref cislo_firemni_karty, ref out_cely_nazev, ref out_cislo1, ref out_cislo2, ref out_cislo3, ref out_os_cislo, null);
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            // The two code sets do not overlap, so at most one flag is true. For example, "AUV"
            // sets sou_vuz, and an unknown code leaves both false.
            bool sluz_vuz = out_typ_dopravy == "AUS" || out_typ_dopravy == "NAS" || out_typ_dopravy == "MOS";
            bool sou_vuz = out_typ_dopravy == "AUV" || out_typ_dopravy == "NAV" || out_typ_dopravy == "MOV";

            // For a code in the first set and a non-empty spz, the setting "VuzSluzSoukPHM" is
            // read for the caller's company as of today. When it is "a", sou_vuz becomes true only
            // if the caller is the vehicle's private user. In every other case sou_vuz keeps its
            // code-based value.
            if (sluz_vuz && spz.Length > 0 && AlriDor.Funkce.Parametr_cti.Get("VuzSluzSoukPHM", DateTime.Today, AlriDor.Obecne.ViceIco.GetIdPodnikuZamestnance(id_zamestnanec)) == "a")
            {
                sou_vuz = id_zamestnanec == AlriDor.Sluzebky.SlcVozidla.SoukromyUzivatel(spz);
            }

            // The anonymous object's property names become the JSON keys the client reads.
            var data_export = new
            {
                NazevSpz = out_nazev,
                SpotrebaSpz = spotreba,
                ZalBenzin = zal,
                StavKartyPhm = cislo_firemni_karty,
                OsCislo = out_os_cislo,
                MozneCerpatPhmZSoukVuz = sou_vuz
            };

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");

            data.StatusCode = "200";
            data.Data = ksdata.GetJson(data_export, DateFormatHandling.MicrosoftDateFormat);

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns two settings read through Parametry.ParametrCti under the stored keys
        /// "SlcVyberPomeru" and "SlcEditaceSPZ", exposed to the client as VyberPomeru and
        /// EditaceSPZ. The settings do not depend on the user.
        /// </summary>
        public string GetPozadavekSluzcFormParamRequests()
        {
            string token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            Dictionary<string, string> _parametry = new Dictionary<string, string>() {
                {"VyberPomeru", Parametry.ParametrCti("SlcVyberPomeru") },
                {"EditaceSPZ", Parametry.ParametrCti("SlcEditaceSPZ") },
            };

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");

            data.Data = ksdata.GetJson(_parametry, DateFormatHandling.MicrosoftDateFormat);
            data.StatusCode = "200";

            // Called only on the success path, after the response has been built.
            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns the rows of SlcCisPhm().Select(), with their id and name columns renamed for the
        /// client.
        /// </summary>
        public string GetPozadavekSluzcCisPhmRequests()
        {
            string token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_zamestnanec = os.Os_cislo.Value;

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");


            DataTable output_data;
            try
            {
                output_data = new AlriDor.Sluzebky.SlcCisPhm().Select();
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            // The renames change only the JSON keys, turning id and nazev into Id and Nazev. The
            // rows themselves are left as they are.
            output_data.Columns["id"].ColumnName = "Id";
            output_data.Columns["nazev"].ColumnName = "Nazev";

            data.StatusCode = "200";
            data.Data = ksdata.GetJson(output_data, DateFormatHandling.MicrosoftDateFormat);

            return new JavaScriptSerializer().Serialize(data);
        }
        #endregion Pozadavek sluzebky



        #region Dovolena / nepritomnost

        /// <summary>
        /// Returns one record of the PozadavkyDovolena group, chosen by id_poz, with an extra
        /// DuvodZmeny column.
        /// </summary>
        public string GetPozadavekDovolenaDetailRequests(int id_poz)
        {
            var token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();

            kswebapi.ItemGroup = "PozadavkyDovolena";
            kswebapi.Items = "IdPoz, DatumOd, DatumDo, PulDen, Duvod, OsCislo, Prijmeni, Jmeno, Stav, Storno, Expiroval";
            // Built by concatenation, so id_poz 42 gives [{ "Item": "IdPoz", "Operator": "=",
            // "Value": 42 }].
            kswebapi.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz + @" }]";
            // Written with single quotes and then switched to double quotes by Replace. For id_poz
            // 42 and caller 100 the result is {"IdPozadavku":"42","PozadavkyOsCisloZpr":"100"}.
            // Because Replace acts on the whole string, the values must contain no apostrophe.
            kswebapi.JsonOptions = (@"{ 'IdPozadavku':'" + id_poz + @"','PozadavkyOsCisloZpr':'" + id_uzivatel + @"'}").Replace("'", "\"");

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");

            DataTable output_data = null;
            try
            {
                output_data = GetDataRequest(kswebapi, user);

                // GetDuvodZmeny receives this.GetDataRequest, so its own lookup runs through the
                // same query path and under the same user.
                String duvodZmeny = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetDuvodZmeny(id_poz, user, this.GetDataRequest);


                // Columns.Add appends at the end, so the index Count - 1 in the next line
                // addresses the new DuvodZmeny column. Only the first row receives the value.
                output_data.Columns.Add("DuvodZmeny", typeof(string));
                output_data.Rows[0][output_data.Columns.Count - 1] = duvodZmeny;

            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            data.Data = ksdata.GetJson(output_data, DateFormatHandling.MicrosoftDateFormat);
            data.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns one record of the PozadavkyNepritomnost group plus DuvodZmeny, the name and mode
        /// of its attendance code, and the minute fields turned into TimeSpan columns.
        /// </summary>
        public string GetPozadavekAbsenceDetailRequests(int id_poz)
        {
            var token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();

            kswebapi.ItemGroup = "PozadavkyNepritomnost";
            kswebapi.Items = "IdPoz, DatumOd, DatumDo, Datumy, Kod, MinOd, MinDo, Doba, Duvod, OsCislo, Prijmeni, Jmeno, Stav, Storno, Expiroval";
            kswebapi.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz + @" }]";
            kswebapi.JsonOptions = (@"{ 'IdPozadavku':'" + id_poz + @"','PozadavkyOsCisloZpr':'" + id_uzivatel + @"'}").Replace("'", "\"");

            var data = new KSWebAPI_Response();
            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.WebAPI, "");

            DataTable output_data = null;
            try
            {
                output_data = GetDataRequest(kswebapi, user);

                String duvodZmeny = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetDuvodZmeny(id_poz, user, this.GetDataRequest);


                output_data.Columns.Add("DuvodZmeny", typeof(string));
                output_data.Rows[0][output_data.Columns.Count - 1] = duvodZmeny;
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            // Datumy is renamed to DatumyStr. The new columns are added before the row check
            // below, so they are part of the output schema even when that check fails, and in that
            // case they stay null.
            output_data.Columns["Datumy"].ColumnName = "DatumyStr";
            output_data.Columns.Add("KodText", typeof(string));
            output_data.Columns.Add("KodZpusob", typeof(string));
            output_data.Columns.Add("CasOd", typeof(TimeSpan));
            output_data.Columns.Add("CasDo", typeof(TimeSpan));
            output_data.Columns.Add("CasDoba", typeof(TimeSpan));

            if (output_data.Rows.Count > 0)
            {
                // The Kod of the first row is used to look up its Nazev and Zpusob in
                // DochazkoveKody, matching VyrKod and using the option
                // KodyProPozadavekNepritomnost set to "a".
                var kod = Convert.ToInt32(output_data.Rows[0]["Kod"]);

                KSWebAPI_Parameters kskod = new KSWebAPI_Parameters();

                kskod.ItemGroup = "DochazkoveKody";
                kskod.Items = "Nazev,Zpusob";
                kskod.JsonSearchCriteria = "[{ \"Item\": \"VyrKod\", \"Operator\": \"=\", \"Value\": " + kod + @" }]";
                kskod.JsonOptions = @"{ ""KodyProPozadavekNepritomnost"": ""a""} ";

                DataTable kod_data = null;
                try
                {
                    // A failed code lookup also ends the call with the serialized error response,
                    // even though the main record has already been read.
                    kod_data = GetDataRequest(kskod, user);
                }
                catch (Exception e)
                {
                    KSWebAPI_Response excepReturn = _ProcessException(e, user);

                    return new JavaScriptSerializer().Serialize(excepReturn);
                }

                // Predpokladám že vždy bude existovat
                if (kod_data.Rows.Count > 0)
                {
                    // These two values are written only when the code lookup finds a row; if it
                    // finds none, KodText and KodZpusob stay null.
                    output_data.Rows[0]["KodText"] = kod_data.Rows[0]["Nazev"].SafeString();
                    output_data.Rows[0]["KodZpusob"] = kod_data.Rows[0]["Zpusob"].SafeString();
                }

                int? od_min = null;
                int? do_min = null;
                int? doba_min = null;

                // Each minute count becomes a time of day or a duration, so MinOd 450 gives
                // 07:30:00 and Doba 90 gives 01:30:00. A DBNull source leaves its column null.
                if (output_data.Rows[0]["MinOd"] != DBNull.Value)
                {
                    od_min = Convert.ToInt32(output_data.Rows[0]["MinOd"]);
                    output_data.Rows[0]["CasOd"] = TimeSpan.FromMinutes(od_min.Value);
                }

                if (output_data.Rows[0]["MinDo"] != DBNull.Value)
                {
                    do_min = Convert.ToInt32(output_data.Rows[0]["MinDo"]);
                    output_data.Rows[0]["CasDo"] = TimeSpan.FromMinutes(do_min.Value);
                }

                if (output_data.Rows[0]["Doba"] != DBNull.Value)
                {
                    doba_min = Convert.ToInt32(output_data.Rows[0]["Doba"]);
                    output_data.Rows[0]["CasDoba"] = TimeSpan.FromMinutes(doba_min.Value);
                }

            }



            data.Data = ksdata.GetJson(output_data, DateFormatHandling.MicrosoftDateFormat);
            data.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }
        #endregion Dovolena / nepritomnost



        #region Pozadavek sluzebky Detail

        /// <summary>
        /// Reads the SeznamPozadavku entry for id_poz first. Then, depending on its SysStav, it
        /// returns the detail either from SluzebniCestyNepovolene or from SluzebniCesty.
        /// </summary>
        public string GetPozadavekSluzcDetailRequests(int id_poz)
        {
            var token = GetTokenFromHeader();
            
            new WCFLib.KSWebAPI.MobileApp.RequestData();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            // Pokud je aktivni Zástup tak se vybere data pro zastup
            if (Globals.Zastupovany != 0)
            {
                // Only the PozadavkyOsCisloZpr option sent to the queries changes. The queries
                // still run under the login user name.
                id_uzivatel = Globals.Zastupovany;
            }

            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();

            KSData ksdata = new KSData(AlriDor.KSDataAPI.APIType.Json);
            
        

            var data = new KSWebAPI_Response();

            kswebapi.ItemGroup = "SeznamPozadavku";
            kswebapi.Items = "IdPoz, IdVazba, SysStav, Prijmeni, Jmeno";
            kswebapi.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz + @" }]";
            kswebapi.JsonOptions = (@"{ 'IdPozadavku':'" + id_poz + @"','PozadavkyOsCisloZpr':'" + id_uzivatel + @"'}").Replace("'", "\"");

            DataTable output_data  = null;
            DataTable detail_data;
            try
            {
                output_data = GetDataRequest(kswebapi, user);
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }


            // When no list entry matches, the response carries status "204" and an empty Data, and
            // no detail query is made.
            if (AlriDor.PB.DataStore.DataStore.RowCount(output_data) == 0)
            {
                data.Data = "";
                data.StatusCode = "204";

                return new JavaScriptSerializer().Serialize(data);
            }

            var SysStav = Convert.ToString(output_data.Rows[0]["SysStav"]);

            // For SysStav "n" or "s", the detail is read by IdPoz with the same options. For any
            // other value it is read by the linked EvCislo taken from IdVazba, with no options.
            // Both branches overwrite every query field of the reused kswebapi object.
            if (SysStav == "n" || SysStav == "s")
            {

                kswebapi.ItemGroup = "SluzebniCestyNepovolene";
                kswebapi.Items = "IdPoz,Typ,CasOd, CasDo, DatOd, DatDo, PocMisto, Cil, CilZeme, Ucel, KonMisto, DruhDopr, Spolucestujici, OsCislo, Prijmeni, Jmeno, Spz, VozNazev";
                kswebapi.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz + @" }]";
                kswebapi.JsonOptions = (@"{ 'IdPozadavku':'" + id_poz + @"','PozadavkyOsCisloZpr':'" + id_uzivatel + @"'}").Replace("'", "\"");

                try
                {
                    detail_data = GetDataRequest(kswebapi, user);
                }
                catch (Exception e)
                {
                    KSWebAPI_Response excepReturn = _ProcessException(e, user);

                    return new JavaScriptSerializer().Serialize(excepReturn);
                }
            }
            else {

                kswebapi.ItemGroup = "SluzebniCesty";
                kswebapi.Items = "Typ,CasOd, CasDo, DatOd, DatDo, PocMisto, Cil, CilZeme, Ucel, KonMisto, DruhDopr, Spolucestujici, OsCislo, Prijmeni, Jmeno, Spz, VozNazev";
                // IdVazba is converted to int, so a stored 512 gives the criterion Value 512.
                kswebapi.JsonSearchCriteria = "[{ \"Item\": \"EvCislo\", \"Operator\": \"=\", \"Value\": " + Convert.ToInt32(output_data.Rows[0]["IdVazba"]) + @" }]";
                kswebapi.JsonOptions = @"";

                // Potřebuji prijimeni a jmeno - funguje stejně jako na dataobjectu              
                try
                {
                    detail_data = GetDataRequest(kswebapi, user);
                    // The names are copied from the list row into the first detail row. These
                    // assignments sit inside the try, so a failure here is also returned as a
                    // serialized error response.
                    detail_data.Rows[0]["Jmeno"] = output_data.Rows[0]["Jmeno"];
                    detail_data.Rows[0]["Prijmeni"] = output_data.Rows[0]["Prijmeni"];
                }
                catch (Exception e)
                {
                    KSWebAPI_Response excepReturn = _ProcessException(e, user);

                    return new JavaScriptSerializer().Serialize(excepReturn);
                }
            }

            data.Data = ksdata.GetJson(detail_data, DateFormatHandling.MicrosoftDateFormat);
            data.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }
        #endregion Pozadavek sluzebky Detail

        #region Zmena Os udaju
        /// <summary>
        /// Returns the detail of a personal-data change request, produced as a ready string by the
        /// getPozadevekZmosudajuDetail helper. The call requires the ZmenaOsUdajuWF permission,
        /// which is checked after the token.
        /// </summary>
        public string GetPozadavekZmenaOsUdajuDetailRequests(int id_poz)
        {
            var token = GetTokenFromHeader();

            new WCFLib.KSWebAPI.MobileApp.RequestData();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            if (!AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.ZmenaOsUdajuWF))
            {
                KSWebAPI_Response permResponse = _getMissingPermissionResponse();

                return new JavaScriptSerializer().Serialize(permResponse);
            }

            var data = new KSWebAPI_Response();
            String output = "";
            try
            {

               output = WCFLib.KSWebAPI.MobileApp.Pozadavky.getPozadevekZmosudajuDetail(id_poz, id_uzivatel, user, this.GetDataRequest);

                // Data is assigned before the emptiness check, so a "204" response carries an
                // empty string in Data.
                data.Data = output;
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            

            if (output == "")
            {
                data.StatusCode = "204";
                OnOperationContractEnd();

                return  new JavaScriptSerializer().Serialize(data);
            }

            data.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns the caller's current master data from KmenoveUdaje as one flat object. It adds
        /// an AktivniPozadavekExistuje flag that tells whether a "zmosudaju" request is already
        /// active for the caller's number.
        /// </summary>
        public string GetPozadavekZmenaOsUdajuFormDataRequests()
        {
            var token = GetTokenFromHeader();

            new WCFLib.KSWebAPI.MobileApp.RequestData();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = (decimal)os.Os_cislo;

            if (!AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.ZmenaOsUdajuWF))
            {
                KSWebAPI_Response permResponse = _getMissingPermissionResponse();

                return new JavaScriptSerializer().Serialize(permResponse);
            }

            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();

            kswebapi.ItemGroup = "KmenoveUdaje";
            kswebapi.Items = "Prijmeni, Jmeno, Titul, TitulZa, RodneJmeno, MistoNarozeni, RodinStav, StPrisl, CisloOp, OpPlat, CisloPasu, PasPlat, VydavatelPasu, TrUlice, TrCislo, MistoTrv, PscTrv, PostaTrv, StatAdr, PrUlice, PrCislo, MistoPrech, PscPrech, PostaPrech, PrechStatAdr, ZdravPoj, ZdravPojOd, MinZdravPoj";
            kswebapi.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + id_uzivatel + @" }]";

            Dictionary<String, object> output = null;
            bool vystupAktivniPozadavek = false;
            try
            {
                var dt = GetDataRequest(kswebapi, user);

                // dataTableToSingleRow turns the result into a dictionary, so the payload is a
                // single object rather than an array of rows.
                output = WCFLib.KSWebAPI.MobileApp.Misc.dataTableToSingleRow(dt);

                vystupAktivniPozadavek = WCFLib.KSWebAPI.MobileApp.Pozadavky.AktivniPozadavekOfTypeExist(id_uzivatel.ToString(), "zmosudaju", user, this.GetDataRequest);


            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            // The flag is stored as one more key next to the row fields.
            output.Add("AktivniPozadavekExistuje", vystupAktivniPozadavek);


            var dataJsonGenerator = new KSData(AlriDor.KSDataAPI.APIType.WebAPI);
            var dataResponse = new KSWebAPI_Response();

            dataResponse.Data = dataJsonGenerator.GetJson(output, DateFormatHandling.MicrosoftDateFormat);
            dataResponse.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(dataResponse);
        }

        /// <summary>
        /// Inserts a personal-data change request from the JSON body. The steps run in this order:
        /// read the body, check the token and the permission, refuse the request if an active one
        /// exists, then map the body fields to columns and insert.
        /// </summary>
        public string InsertZmenaOsUdaju()
        {
            var webRequest = WebOperationContext.Current.IncomingRequest;

            // The body is read and deserialized before authentication and outside any try. A body
            // that does not deserialize to Dictionary<string, string> therefore throws out of the
            // method.
            var requestMessageBody = System.Text.Encoding.UTF8.GetString(OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>());
            var oDictionary = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(requestMessageBody);

            var token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal? id_uzivatel = os.Os_cislo;
            // os_cislo starts as the caller's number and is replaced by a nonzero
            // Globals.Zastupovany. Only the active-request check uses os_cislo; the OsCislo that
            // is inserted comes from id_uzivatel.
            decimal? os_cislo = id_uzivatel;

            if (!AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.ZmenaOsUdajuWF))
            {
                KSWebAPI_Response permResponse = _getMissingPermissionResponse();

                return new JavaScriptSerializer().Serialize(permResponse);
            }
            if (Globals.Zastupovany != 0)
            {
                os_cislo = Globals.Zastupovany;
            }

            var dataResponse = new KSWebAPI_Response();

            bool aktivniPozadavekExistuje = true;
            try
            {
                aktivniPozadavekExistuje = WCFLib.KSWebAPI.MobileApp.Pozadavky.AktivniPozadavekOfTypeExist(os_cislo.ToString(), "zmosudaju", user, this.GetDataRequest);

            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            if (aktivniPozadavekExistuje)
            {
                // An existing unfinished request is answered with StatusCode "400", ErrorCode 422
                // and a message, and nothing is inserted.
                dataResponse.StatusCode = "400";
                dataResponse.ErrorCode = 422;
                dataResponse.ErrorMessage = "V systému již existuje nevyřízená žádost o změnu osobních údajů pro toto osobní číslo";
                return new JavaScriptSerializer().Serialize(dataResponse);
            }


            KSWebAPI_Parameters kswebapi = new KSWebAPI_Parameters();
            kswebapi.ItemGroup = "PozadavkyZmenaOsobnichUdaju";

            // The left-hand keys are the column names of the PozadavkyZmenaOsobnichUdaju group.
            // Several body keys are renamed on the way, for example StatniPrislusnost to StPrisl,
            // TrvPSC to PscTrv and PrStat to PrechStatAdr. A missing body key makes the indexer
            // throw KeyNotFoundException.
            Dictionary<string, string> jsonData = new Dictionary<string, string>();

            // Nullable ToString gives "" when the number is null.
            jsonData.Add("OsCislo", id_uzivatel.ToString());
            jsonData.Add("Jmeno", oDictionary["Jmeno"]);
            jsonData.Add("Prijmeni", oDictionary["Prijmeni"]);
            jsonData.Add("Titul", oDictionary["Titul"]);
            jsonData.Add("TitulZa", oDictionary["TitulZa"]);
            jsonData.Add("RodneJmeno", oDictionary["RodneJmeno"]);
            jsonData.Add("MistoNarozeni", oDictionary["MistoNarozeni"]);
            jsonData.Add("RodinStav", oDictionary["RodinStav"]);
            jsonData.Add("StPrisl", oDictionary["StatniPrislusnost"]);
            jsonData.Add("CisloOp", oDictionary["CisloOp"]);
            jsonData.Add("CisloOpPlatnost", oDictionary["CisloOpPlatnost"]);
            jsonData.Add("CisloPasu", oDictionary["CisloPasu"]);
            jsonData.Add("CisloPasuPlatnost", oDictionary["CisloPasuPlatnost"]);
            jsonData.Add("PasVydal", oDictionary["PasVydal"]);
            jsonData.Add("TrUlice", oDictionary["TrvUlice"]);
            jsonData.Add("TrCislo", oDictionary["TrvCislo"]);
            jsonData.Add("MistoTrv", oDictionary["TrvMisto"]);
            jsonData.Add("PscTrv", oDictionary["TrvPSC"]);
            jsonData.Add("PostaTrv", oDictionary["TrvPosta"]);
            jsonData.Add("StatAdr", oDictionary["TrvStat"]);
            jsonData.Add("PrUlice", oDictionary["PrUlice"]);
            jsonData.Add("PrCislo", oDictionary["PrCislo"]);
            jsonData.Add("MistoPrech", oDictionary["PrMisto"]);
            jsonData.Add("PscPrech", oDictionary["PrPSC"]);
            jsonData.Add("PostaPrech", oDictionary["PrPosta"]);
            jsonData.Add("PrechStatAdr", oDictionary["PrStat"]);
            jsonData.Add("Duvod", oDictionary["Duvod"]);
            // The four "Prazdny" flags arrive as text that bool.Parse accepts, such as "true" or
            // "False", and are stored as "a" or "n". Any other text throws FormatException.
            jsonData.Add("PrUlicePrazdny", bool.Parse(oDictionary["PrUlicePrazdny"]) ? "a" : "n");
            jsonData.Add("PrMistoPrazdny", bool.Parse(oDictionary["PrMistoPrazdny"]) ? "a" : "n");
            jsonData.Add("PrPostaPrazdny", bool.Parse(oDictionary["PrPostaPrazdny"]) ? "a" : "n");
            jsonData.Add("PrechStatAdrPrazdny", bool.Parse(oDictionary["PrStatPrazdny"]) ? "a" : "n");
            jsonData.Add("ZdravPoj", oDictionary["ZdravPoj"]);
            // je datum nemusi delat problemy
            jsonData.Add("ZdravPojOd", oDictionary["ZdravPojOd"]);


            // The whole mapping is serialized to one JSON object, for example
            // {"OsCislo":"100","Jmeno":"..."}, and passed to _ProcessRequest as the change data
            // for an Insert. Its response is returned as it is.
            String jsonDataStr = (new JavaScriptSerializer()).Serialize(jsonData);
            kswebapi.JsonChangeData = jsonDataStr;

            dataResponse = _ProcessRequest(kswebapi, AlriDor.KSDataAPI.OperationType.Insert, user);

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(dataResponse);
        }
        #endregion Zmena Os udaju


        #endregion === pozadavky ===


        #region === Vyvesky ===
        /// <summary>
        /// Returns the notice-board list for the caller. The response is refused with the
        /// missing-permission response unless the "VYVESKA" extension is active and the Vyveska
        /// permission is granted.
        /// </summary>
        public string GetVyveskyRequest()
        {
            var token = GetTokenFromHeader();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            if (!_isExtensionActive("VYVESKA") || !AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response permResponse = _getMissingPermissionResponse();

                return new JavaScriptSerializer().Serialize(permResponse);
            }

            var data = new KSWebAPI_Response();
            try
            {
                // The helper's result goes straight into Data, without passing through KSData.
                data.Data = WCFLib.KSWebAPI.MobileApp.Vyvesky.getVyveskyList(id_uzivatel, user, this.GetDataRequest);
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            data.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(data);
        }

        /// <summary>
        /// Returns the image data of the notice identified by id_vyveska, behind the same extension
        /// and permission checks as the list.
        /// </summary>
        public string GetVyveskaImageRequest(int id_vyveska)
        {
            var token = GetTokenFromHeader();

            new WCFLib.KSWebAPI.MobileApp.RequestData();

            OperationContractStart os = new OperationContractStart();

            OnOperationContractStart(token, ref os);

            if (os.Error)
                return os.ErrorText;

            string user = os.User;
            decimal id_uzivatel = os.Os_cislo.Value;

            if (!_isExtensionActive("VYVESKA") || !AlriDor.Prava.PravaAkce.PristupPovolen((int)Permissions.Vyveska))
            {
                KSWebAPI_Response permResponse = _getMissingPermissionResponse();

                return new JavaScriptSerializer().Serialize(permResponse);
            }

            DataTable dt;
            try
            {
                dt = WCFLib.KSWebAPI.MobileApp.Vyvesky.getVyveskaImage(id_uzivatel, user, id_vyveska.ToString(), this.GetDataRequest);
            }
            catch (Exception e)
            {
                KSWebAPI_Response excepReturn = _ProcessException(e, user);

                return new JavaScriptSerializer().Serialize(excepReturn);
            }

            var json_data = new KSData(AlriDor.KSDataAPI.APIType.Json);
            var data = new KSWebAPI_Response();


            // When the helper returns no table, Data holds the JSON form of an empty string
            // instead of a table, and the status is still "200".
            if (dt == null)
            {
                data.Data = json_data.GetJson("", DateFormatHandling.MicrosoftDateFormat);
            }
            else
            {
                data.Data = json_data.GetJson(dt, DateFormatHandling.MicrosoftDateFormat);

            }
            data.StatusCode = "200";

            OnOperationContractEnd();

            return getJSONSerializer().Serialize(data);
        }
        #endregion  === Vyvesky ===
    }
}
