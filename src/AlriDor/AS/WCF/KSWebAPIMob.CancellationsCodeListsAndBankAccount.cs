/*
 * Implements mobile API operations that mostly start the same way: they read the token from the
 * request header, call OnOperationContractStart to fill opStart with the user and personal number,
 * and return opStart.ErrorText if that fails. Data comes either from GetDataRequest, driven by a
 * KSWebAPI_Parameters holding ItemGroup, Items, JsonSearchCriteria and JsonOptions, or from
 * code-list classes such as CisZdravPoj and CisOsoby. The resulting DataTable is reshaped by
 * adding or renaming columns, turned into JSON by KSData.GetJson, and wrapped in a
 * KSWebAPI_Response that JavaScriptSerializer returns as a string. An exception from a data call
 * is turned into a response by _ProcessException and returned at once. Several operations use
 * Globals.Zastupovany instead of the caller's number when it is nonzero, and the bank-account
 * operations check the ZmenaUctuWf permission before reading or writing data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using AlriDor;
using AlriDor.KSDataAPI;
using AlriDor.Ciselniky;
using AlriDor.Extensions;
using AlriDor.Obecne;
using AlriDor.Prava;
using Newtonsoft.Json;
using Org.BouncyCastle.Bcpg.Sig;
using Par = AlriDor.Parametry;
using WCFLib.KSWebAPI.MobileApp;

namespace AlriDor.AS.WCF {
    public partial class KSWebAPIMob :KSWebAPI, IKSWebAPIMob {

		 #region "Pozadavky"

		/// <summary>
		/// Returns one record from PozadavkyStornoNepritomnosti together with the request named in
		/// its IdPozStorno. The type of that request, found by GetTypPozadavku, goes into
		/// PuvodniPozTyp, and the request itself is loaded as a nested table into PuvodniPoz.
		/// </summary>
		public string GetPozadavekStornoAbsenceDetailRequests(int id_poz) {
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            RequestData resp = new RequestData();

            KSWebAPI_Response response;

            decimal osCislo;
            string user;
            string token = this.GetTokenFromHeader();
            // opStart is filled by reference. The Error check must come before any use of
            // opStart.User or opStart.Os_cislo, because those are only meaningful after a
            // successful start.
            OnOperationContractStart(token, ref opStart);
            if (opStart.Error) {
                return opStart.ErrorText;
            }
                
            user = opStart.User;
            // Os_cislo is nullable, and Nullable.Value throws InvalidOperationException when it
            // has no value, so a successful start must supply a number.
            osCislo = opStart.Os_cislo.Value;
            // A nonzero Globals.Zastupovany replaces the caller's own number in the options below.
            // Zero means no substitute is set.
            if (Globals.Zastupovany != 0M)
            {
                osCislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters searchParams = new KSWebAPI_Parameters();
            searchParams.ItemGroup = "PozadavkyStornoNepritomnosti";
            searchParams.Items = "IdPoz, DatumOd, IdPozStorno, Duvod, OsCislo, Prijmeni, Jmeno, Stav, Typ, Agenda, Expiroval";
            // id_poz is an int, so it is emitted as a bare JSON number. For example, 42 gives [{
            // "Item": "IdPoz", "Operator": "=", "Value": 42 }].
            searchParams.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz.ToString() + " }]";
            // The options are written with single quotes, and Replace turns them into double
            // quotes. For id 42 and number 1001 the result is
            // {"IdPozadavku":"42","PozadavkyOsCisloZpr":"1001"}.
            searchParams.JsonOptions = ("{ 'IdPozadavku':'" + id_poz.ToString() + "','PozadavkyOsCisloZpr':'" + osCislo.ToString() + "'}").Replace("'", "\"");

            KSData kdata = new KSData(KSDataAPI.APIType.MobilApp, "");
            response = new KSWebAPI_Response();

            System.Data.DataTable dt = null;
            try
            {
                dt = GetDataRequest(searchParams, user);

            } catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }

            // The column is typed object so that a whole DataTable can be stored in a single cell
            // of the first row later on. Both columns exist even when no original request is
            // found.
            dt.Columns.Add("PuvodniPoz", typeof(object));
            dt.Columns.Add("PuvodniPozTyp", typeof(string));

            // An unknown or inaccessible request gives status 204 with empty data, as in the other
            // detail operations. Otherwise only the first row is read; the id of the cancelled
            // request is parsed from its text form.
            if (dt.Rows.Count == 0)
            {
                response.Data = "";
                response.StatusCode = "204";
                OnOperationContractEnd();
                return new JavaScriptSerializer().Serialize(response);
            }
            // IdPozStorno must hold text that parses as an int. This parse is outside every try
            // block, so a FormatException leaves the method instead of going through
            // _ProcessException.
            var idpozkorig = int.Parse(dt.Rows[0]["IdPozStorno"].ToString());
            // GetDataRequest is passed as a delegate, so the type lookup uses the same data access
            // and user as this method. Only "dovol" and "absence" load anything further; any other
            // value leaves PuvodniPoz as DBNull.
            var typpozadavku = WCFLib.KSWebAPI.MobileApp.Pozadavky.GetTypPozadavku(osCislo, user, idpozkorig, this.GetDataRequest);
            dt.Rows[0]["PuvodniPozTyp"] = typpozadavku;
            if (typpozadavku == "dovol") {
                // All four search fields are reassigned, so the options from the first query,
                // including PozadavkyOsCisloZpr, are not carried into this lookup.
                searchParams.ItemGroup = "PozadavkyDovolena";
                searchParams.Items = "IdPoz, DatumOd, DatumDo, Duvod, Prijmeni, Jmeno, OsCislo";
                searchParams.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + idpozkorig.ToString() + " }]";
                searchParams.JsonOptions = ("{ 'IdPozadavku':'" + idpozkorig.ToString() + "'}").Replace("'", "\"");
                System.Data.DataTable dt2 = null;
                try
                {
                    dt2 = GetDataRequest(searchParams, user);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                    return new JavaScriptSerializer().Serialize(respProcEx);
                }
                // In this branch the result table is attached even when it has no rows. The
                // absence branch attaches it only when a row exists.
                dt.Rows[0]["PuvodniPoz"] = dt2;
               
            }
            else if (typpozadavku == "absence")
            {
                // Same pattern as the branch above, with the item group and columns used for
                // absence requests, including the Kod needed for the code lookup below.
                searchParams.ItemGroup = "PozadavkyNepritomnost";
                searchParams.Items = "IdPoz, DatumOd, DatumDo, Doba, Duvod, OsCislo, Prijmeni, Jmeno, Kod, VyriditDo";
                searchParams.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + idpozkorig.ToString() + " }]";
                searchParams.JsonOptions = ("{ 'IdPozadavku':'" + idpozkorig.ToString() + "'}").Replace("'", "\"");
                System.Data.DataTable dt2 = null;
                try
                {
                    dt2 = GetDataRequest(searchParams, user);
                }
                catch (Exception ex)
                {
                    KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                    return new JavaScriptSerializer().Serialize(respProcEx);
                }
                // Only when the original request was found is its Kod resolved and the table
                // attached; an empty result leaves PuvodniPoz as DBNull.
                if (dt2.Rows.Count > 0)
                {
                    // Kod is read from the first row before KodText is added, and it selects the
                    // DochazkoveKody row through VyrKod.
                    int kod = Convert.ToInt32(dt2.Rows[0]["Kod"]);
                    dt2.Columns.Add("KodText", typeof(string));
                    KSWebAPI_Parameters paramKod = new KSWebAPI_Parameters();
                    paramKod.ItemGroup = "DochazkoveKody";
                    paramKod.Items = "Nazev,Zpusob";
                    paramKod.JsonSearchCriteria = "[{ \"Item\": \"VyrKod\", \"Operator\": \"=\", \"Value\": " + kod.ToString() + " }]";
                    // This option is a fixed literal, independent of the request being read.
                    paramKod.JsonOptions = "{ \"KodyProPozadavekNepritomnost\": \"a\"} ";
                    System.Data.DataTable dtKod = null;
                    try
                    {
                        dtKod = GetDataRequest(paramKod, user);
                    }
                    catch (Exception ex)
                    {
                        KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                        return new JavaScriptSerializer().Serialize(respProcEx);
                    }
                    // Only the first matching code's Nazev is used. If there is no match, KodText
                    // stays DBNull in the nested table.
                    if (dtKod.Rows.Count > 0)
                    {
                        dt2.Rows[0]["KodText"] = dtKod.Rows[0]["Nazev"].SafeString();
                    }
                    dt.Rows[0]["PuvodniPoz"] = dt2;
                }

            }
            // The response is built only after every nested lookup has succeeded; any failure
            // earlier has already returned the processed exception.
            response.Data = kdata.GetJson(dt);
            response.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Lists the PozadavkyStornoNepritomnosti records whose IdPozStorno equals the given id. It
        /// then copies SysStav and Storno onto each record from the matching SeznamPozadavku row.
        /// </summary>
        public string GetPozadavekyStornoKAbsenci(int id_puvodni_poz) {
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            RequestData resp = new RequestData();

            KSWebAPI_Response response;

            string user;
            string token = this.GetTokenFromHeader();
            OnOperationContractStart(token, ref opStart);
            if (opStart.Error) {
                return opStart.ErrorText;
            }

            user = opStart.User;
            // The explicit cast from decimal? throws InvalidOperationException when Os_cislo has
            // no value, just like .Value.
            decimal osCislo = (decimal)opStart.Os_cislo;
            if (Globals.Zastupovany != 0M)
            {
                osCislo = Globals.Zastupovany;
            }
            KSWebAPI_Parameters searchParams = new KSWebAPI_Parameters();
            searchParams.ItemGroup = "PozadavkyStornoNepritomnosti";
            searchParams.Items = "IdPoz, DatumOd, IdPozStorno, Duvod, OsCislo, Prijmeni, Jmeno, Stav";
            searchParams.JsonSearchCriteria = "[{ \"Item\": \"IdPozStorno\", \"Operator\": \"=\", \"Value\": " + id_puvodni_poz.ToString() + " }]";
            // After quote replacement this becomes {"PozadavkyOsCisloZpr":"1001",
            // "PozadavkyStavy":"vse", "PozadavkyZadatel":"mepozadavky"} for number 1001.
            searchParams.JsonOptions = ("{'PozadavkyOsCisloZpr':'" + osCislo.ToString() + "', 'PozadavkyStavy':'vse', 'PozadavkyZadatel':'mepozadavky'}").Replace("'", "\"");

            KSData kdata = new KSData(KSDataAPI.APIType.MobilApp, "");
            response = new KSWebAPI_Response();

            System.Data.DataTable dt = null;
            try {
                dt = GetDataRequest(searchParams, user);            
            } catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }

            //Dohledej stavy v SeznamuPozadavku
            KSWebAPI_Parameters searchParams2 = new KSWebAPI_Parameters();
            // This query has no JsonSearchCriteria and is narrowed only by its options, including
            // PozadavkyTypy "stabs". It can therefore return rows that are not in dt; the join
            // below ignores those.
            searchParams2.ItemGroup = "SeznamPozadavku";
            searchParams2.Items = "IdPoz, SysStav, Storno";
            searchParams2.JsonOptions = ("{'PozadavkyOsCisloZpr':'" + osCislo.ToString() + "', 'PozadavkyStavy':'vse', 'PozadavkyZadatel':'mepozadavky', 'PozadavkyTypy':'stabs'}").Replace("'", "\"");

            System.Data.DataTable dt2 = null;
            try
            {
                dt2 = GetDataRequest(searchParams2, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }

            // Both columns are added only after both queries succeed. Rows without a partner in
            // dt2 keep DBNull in them.
            dt.Columns.Add("SysStav", typeof(string));
            dt.Columns.Add("Storno", typeof(int));


            //projedu dt a pokud ho mam v dt2 pak priradim hodnoty
                foreach (DataRow row in dt.Rows)
                {
                    DataRow hodnoty = null;

                    foreach (DataRow row2 in dt2.Rows)
                    {
                        // Both sides are converted to Int32 so that values stored under different
                        // numeric column types compare by value; for example, 17M and 17 both
                        // become 17.
                        if (Convert.ToInt32(row["IdPoz"]) == Convert.ToInt32(row2["IdPoz"]))
                        {
                           hodnoty = row2;
                           break;
                        }
                    }
                    if (hodnoty != null)
                    {
                        row["SysStav"] = hodnoty["SysStav"];
                        row["Storno"] = hodnoty["Storno"];
                    }
                }
          

            // An empty dt is not treated specially: it still gets status 200 with the JSON of an
            // empty table.
            response.Data = kdata.GetJson(dt);
            response.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(response);
        }

        #endregion

        /// <summary>
        /// Ziska ciselnik zdravotnich pojistoven.
        /// </summary>
        /// <returns>Serializovana odpoved s ciselnikem zdravotnich pojistoven.</returns>
        public string GetCiselnikZdravPojRequest()
        {
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            RequestData resp = new RequestData();

            KSWebAPI_Response response;

            string osCislo, user;
            string token = this.GetTokenFromHeader();

            OnOperationContractStart(token, ref opStart);
            if (opStart.Error)
            {
                return opStart.ErrorText;
            }

            user = opStart.User;
            osCislo = opStart.Os_cislo.Value.ToString();
                   
            CisZdravPoj cis = new CisZdravPoj();
            DataTable ret = null;
            try
            {
                // Retrieve is called without any filter, so the whole code list is returned.
                ret = cis.Retrieve();
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);

            }

            // The lowercase source columns are renamed to the PascalCase names used in the JSON.
            // DataColumnCollection returns null for an unknown name, so each of these columns must
            // exist or the rename throws outside the try block.
            ret.Columns["cislo"].ColumnName = "Cislo";
            ret.Columns["nazev"].ColumnName = "Nazev";
            ret.Columns["cely_nazev"].ColumnName = "CelyNazev";
           

            KSData kdata = new KSData(KSDataAPI.APIType.MobilApp);
            response = new KSWebAPI_Response();
            
            response.Data = kdata.GetJson(ret);
            response.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Returns the CisStatniPrisl list from Seznam, ordered by kod_znakovy2 and given the
        /// display pattern "{kod_znakovy2} - {cesky}", with its columns removed or renamed for JSON
        /// output.
        /// </summary>
        public string GetCiselnikStatniPrislusnostRequest() {

            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            RequestData resp = new RequestData();

            KSWebAPI_Response response;

            string osCislo, user;
            string token = this.GetTokenFromHeader();

            OnOperationContractStart(token, ref opStart);
            if (opStart.Error) {
                return opStart.ErrorText;
            }

            user = opStart.User;
            osCislo = opStart.Os_cislo.Value.ToString();

            CisStatniPrisl cis = new CisStatniPrisl();
            DataTable ret = null;
            try {
                // The string arguments are the name pattern and the ordering column. The other
                // arguments are passed exactly as shown.
                ret = cis.Seznam(false, "{kod_znakovy2} - {cesky}", null, false, "kod_znakovy2");             
            } catch (Exception ex) {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);

            }
            //clen_eu, priorita nevyhovuji serializaci
            ret.Columns.Remove("clen_eu");
            ret.Columns.Remove("priorita");

            // kod_znakovy is exposed as KodZnakovy3 so that it stays distinct from KodZnakovy2 in
            // the output. Each renamed column must exist in the Seznam result.
            ret.Columns["kod_ciselny"].ColumnName = "KodCiselny";
            ret.Columns["kod_znakovy"].ColumnName = "KodZnakovy3";
            ret.Columns["kod_znakovy2"].ColumnName = "KodZnakovy2";
            ret.Columns["cesky"].ColumnName = "Cesky";
            ret.Columns["anglicky"].ColumnName = "Anglicky";
            ret.Columns["cely_nazev"].ColumnName = "CelyNazev";


            KSData kdata = new KSData(KSDataAPI.APIType.MobilApp);
            response = new KSWebAPI_Response();

            response.Data = kdata.GetJson(ret);
            response.StatusCode = "200";

            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Returns the single string from Zakaznik.Legislativa wrapped in a response. The string is
        /// read only after the token check succeeds.
        /// </summary>
        public string GetLegislativa()
        {
            
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            string token = this.GetTokenFromHeader();

            OnOperationContractStart(token, ref opStart);

            if (opStart.Error)
            {
                return opStart.ErrorText;
            }

            string user = opStart.User;
            string osCislo = opStart.Os_cislo.Value.ToString();

            KSWebAPI_Response response = new KSWebAPI_Response();
            KSData kdata = new KSData(KSDataAPI.APIType.MobilApp, "");

            string leg;

            try
            {
                leg = Zakaznik.Legislativa();
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }
            response.StatusCode = "200";
            // The generic GetJson<string> overload serializes one string value instead of a
            // DataTable.
            response.Data = kdata.GetJson<string>(leg);


            return new JavaScriptSerializer().Serialize(response);

        }

        #region "WF"
          /// <summary>
          /// Works in two steps. It first finds the employment record (CisloPom) valid in
          /// Globals.AktObdobi, then reads Dovolena for that record and period. Finally it
          /// overwrites Datum on each row and adds a KeDni column.
          /// </summary>
          public string GetDovolenaPrehledRequest()
          {

              KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
              string token = this.GetTokenFromHeader();

              OnOperationContractStart(token, ref opStart);

              if (opStart.Error) {
                  return opStart.ErrorText;
              }

              string user = opStart.User;
              // This text is inserted unquoted into both criteria below, so the server compares
              // OsCislo as a number.
              string osCislo = opStart.Os_cislo.ToString();

             KSWebAPI_Parameters searchParams = new KSWebAPI_Parameters();

              KSWebAPI_Response response = new KSWebAPI_Response();
              KSData kdata = new KSData(KSDataAPI.APIType.MobilApp);

              //zdy se volá akutální pracovní pomě, ktrý je platný k dnešnímu dni.
              searchParams.ItemGroup = "PracovniPomery";
              searchParams.Items = "CisloPom,PovFunkce";
              // '0' is not a DateTime format specifier, so " 000000" is copied literally after the
              // yyyy-MM-dd date.
              searchParams.JsonOptions = "{\"VychoziPlatnyPomerDatum\":\"" + DateTime.Now.Date.ToString("yyyy-MM-dd 000000") + "\"}";
              // The nesting is [OsCislo, "and", [DatumNastupu <= AktObdobi.PosledniDen(), "and",
              // [DatumUkonc >= AktObdobi, "or", DatumUkonc = "NULL"]]]. It keeps records that
              // started by the end of the period and were not closed before its start.
              searchParams.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + osCislo +  " },\"and\"," +
                      "[{ \"Item\": \"DatumNastupu\", \"Operator\": \"<=\", \"Value\": \"" + Globals.AktObdobi.PosledniDen().ToString("yyyy-MM-dd")  + "\" }" +
                      ",\"and\",[{ \"Item\": \"DatumUkonc\", \"Operator\": \">=\", \"Value\": \"" + Globals.AktObdobi.ToString("yyyy-MM-dd") + "\" },\"or\"," +
                      "{ \"Item\": \"DatumUkonc\", \"Operator\": \"=\", \"Value\": \"NULL\" }]]]";

               DataTable dt = null;
              try
              {
                  dt = this.GetDataRequest(searchParams, user);
              }
              catch (Exception ex)
              {
                  KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                  return new JavaScriptSerializer().Serialize(respProcEx);

              }

              // If several records match, only the first row's CisloPom is used. No match gives
              // status 204 with empty data.
              if ( PB.DataStore.DataStore.RowCount(dt) > 0) {
                  // Convert.ToInt16 requires CisloPom to fit into a short; the conversion throws
                  // OverflowException otherwise.
                  short cisloPom = Convert.ToInt16(dt.Rows[0]["CisloPom"]);

                  searchParams = new KSWebAPI_Parameters();

                  searchParams.ItemGroup = "Dovolena";
                  searchParams.Items = "Datum, Zustatek, ZustMinul, NarokLetos, Cerpana, PozSchvaleno, PozZazadano, PozZustatek";
                  // Only this option is sent for Dovolena; the period and the employment record
                  // come from the criteria.
                  searchParams.JsonOptions = "{\"ZdrojDovolenaNaZotav\": true}";                 
                  searchParams.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + osCislo +" },\"and\"," +
                      "{ \"Item\": \"CisloPom\", \"Operator\": \"=\", \"Value\": " + cisloPom.ToString() + " },\"and\"," +
                      "{ \"Item\": \"Datum\", \"Operator\": \"=\", \"Value\": \"" + Globals.AktObdobi.ToString("yyyy-MM-dd") + "\" }]";

                  try
                  {

                      // dt is reassigned, so the employment table is discarded and only the
                      // Dovolena rows are returned.
                      dt = GetDataRequest(searchParams, user);
                      DataColumn keDniColumn = dt.Columns.Add("KeDni", typeof(string));
                      string parameterKeDni = Parametry.ParametrCti("KeDni");
                      // The starting point is the company period for Globals.OsCislo, moved back
                      // one month. If parameter KeDni is "a", today's date is used instead;
                      // otherwise PosledniDen of that earlier period is used.
                      DateTime datumPrepocitani = ViceIco.ObdobiPodnikuPodleZamestnance(Globals.OsCislo).AddMonths(-1);
                      if (parameterKeDni == "a")
                          datumPrepocitani = DateTime.Today;
                      else
                          datumPrepocitani = datumPrepocitani.PosledniDen();

                      // Every row receives the same KeDni text and the same Datum, replacing the
                      // Datum returned by the query. ToString("d") uses the current culture's
                      // short date pattern, so the text depends on the thread culture.
                      foreach (DataRow props in dt.Rows)
                      {
                          props["KeDni"] = parameterKeDni;
                          props["Datum"] = datumPrepocitani.ToString("d");
                      }
                  }
                  catch (Exception ex)
                  {
                      KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                      return new JavaScriptSerializer().Serialize(respProcEx);
                  }

                  response.Data = kdata.GetJson(dt);
                  response.StatusCode = "200";
              }
              else {
                  response.Data = "";
                  response.StatusCode = "204";
              }

              OnOperationContractEnd();

              return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Creates a PozadavkyZmenaUctu request from a JSON body of string fields. The insert is
        /// refused when an unresolved request of type "zmuctu" already exists for the target
        /// number.
        /// </summary>
        public string InsertPozadavekZmenaUctu()
        {
           var request = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest;
           // The body is read before the token check. A WCF message body can be consumed only
           // once, so nothing later in this call can read it again.
           var body = OperationContext.Current.RequestContext.RequestMessage.GetBody<System.Byte[]>();
           var requestParams = System.Text.Encoding.UTF8.GetString(body);
           var jSerializer = new JavaScriptSerializer();
           // Every JSON value must deserialize as a string. All eight keys read below must be
           // present, because the Dictionary indexer throws KeyNotFoundException, which is not
           // caught in this method.
           var data = jSerializer.Deserialize<Dictionary<string, string>>(requestParams);

           string token = this.GetTokenFromHeader();
           KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
           OnOperationContractStart(token, ref opStart);

           if (opStart.Error) {
               return opStart.ErrorText;
           }

           string user = opStart.User;
                      
           decimal? osCislo = opStart.Os_cislo;
           // osCislo_pom is the number the request is filed for. It starts as the caller's own and
           // is replaced by Globals.Zastupovany when that is set.
           decimal? osCislo_pom = osCislo;

            #region "Pristupova prava"

            // The permission check runs before any data access. A denial returns the response from
            // _getMissingPermissionResponse and does no further work.
            if (!PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
           {
               KSWebAPI_Response respNoPrav = this._getMissingPermissionResponse();
               return new JavaScriptSerializer().Serialize(respNoPrav);
           }

           if (Globals.Zastupovany != 0)
             osCislo_pom = Globals.Zastupovany;

            #endregion

            var response = new KSWebAPI_Response();

            #region "Existujici pozadavek"
            // Starts as true so that nothing is inserted unless the lookup completes; a failed
            // lookup returns early through the catch.
            bool existujiciPoz = true;
            try
            {
                existujiciPoz = WCFLib.KSWebAPI.MobileApp.Pozadavky.AktivniPozadavekOfTypeExist(osCislo_pom.ToString(), "zmuctu", user, this.GetDataRequest);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }
            // Keeps at most one unresolved "zmuctu" request per number. A duplicate returns
            // StatusCode "400" with ErrorCode 422 and the message below, and nothing is inserted.
            if (existujiciPoz)
            {
                response.StatusCode = "400";
                response.ErrorCode = 422;
                response.ErrorMessage = "V systému již existuje nevyřízená žádost o změnu bankovního účtu pro toto osobní číslo";
                return new JavaScriptSerializer().Serialize(response);
            }

            #endregion

            #region "Make requets"
            var parameterGroup = new KSWebAPI_Parameters();
                
            parameterGroup = new KSWebAPI_Parameters();
                
            parameterGroup.ItemGroup = "PozadavkyZmenaUctu";
            var changedProperties = new Dictionary<string, string>();
            // The keys are the item names of PozadavkyZmenaUctu, and the values come from the body
            // keys of different names. OsCislo comes from osCislo_pom, so the request is filed for
            // Globals.Zastupovany when that is set.
            changedProperties.Add("OsCislo", osCislo_pom.ToString());
            changedProperties.Add("CisloUctu", data["cisloUctu"]);
            changedProperties.Add("KodBanky", data["bankaKod"]);
            changedProperties.Add("Iban", data["iban"]);
            changedProperties.Add("Swift", data["swift"]);
            changedProperties.Add("VarSymbol", data["varSymbol"]);
            changedProperties.Add("SpecSymbol", data["specSymbol"]);
            changedProperties.Add("PlatiOd", data["mzdoveObdobi"]);
            changedProperties.Add("VyriditDo", data["datumVyrizeni"]);
            // The result is a flat JSON object such as {"OsCislo":"1001","CisloUctu":"...",...},
            // and every value is sent as a string.
            var serializedChangedProperties = new JavaScriptSerializer().Serialize(changedProperties);
                
            parameterGroup.JsonChangeData = serializedChangedProperties;
            #endregion

            // _ProcessRequest performs the insert, and its response is returned unchanged.
            response = this._ProcessRequest(parameterGroup, KSDataAPI.OperationType.Insert, user);

            
            OnOperationContractEnd();

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Reads one PozadavkyZmenaUctu record by id, with both the requested values and the
        /// Predchozi* values. The same IdPozadavku and PozadavkyOsCisloZpr options are used as in
        /// the cancellation detail.
        /// </summary>
        public string GetZmenaUctuDetail(int id_poz)
        {
            string token = this.GetTokenFromHeader();
            KSWebAPI_Response response;
            RequestData resp = new RequestData();

            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opStart);

            if (opStart.Error) {
                return opStart.ErrorText;
            }
               
            string user = opStart.User;
            decimal osCislo = (decimal) opStart.Os_cislo;

            #region "Pristupova prava"

            if (!PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
            {
                KSWebAPI_Response respNoPrav = this._getMissingPermissionResponse();
                return new JavaScriptSerializer().Serialize(respNoPrav);
            }

            if (Globals.Zastupovany != 0)
                osCislo = Globals.Zastupovany;

            #endregion

            KSWebAPI_Parameters searchParams = new KSWebAPI_Parameters();
            searchParams.ItemGroup = "PozadavkyZmenaUctu";
            searchParams.Items = "IdPoz, CisloUctu, KodBanky, Iban, Swift, VarSymbol, SpecSymbol, PlatiOd, VyriditDo, PredchoziCisloUctu, PredchoziKodBanky, PredchoziIban, PredchoziSwift, PredchoziVarSymbol, PredchoziSpecSymbol, PredchoziIdPlatby";
            
            searchParams.JsonSearchCriteria = "[{ \"Item\": \"IdPoz\", \"Operator\": \"=\", \"Value\": " + id_poz.ToString() + " }]";
            searchParams.JsonOptions = ("{ 'IdPozadavku':'" + id_poz.ToString() + "','PozadavkyOsCisloZpr':'" + osCislo.ToString() + "'}").Replace("'", "\"");
            KSData KData = new KSData(KSDataAPI.APIType.MobilApp);
            response = new KSWebAPI_Response();

            System.Data.DataTable dt = null;
            try
            {
                dt = GetDataRequest(searchParams, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);

            }

            // An empty result is not turned into 204 here: the table is serialized as is, and
            // StatusCode keeps whatever value KSWebAPI_Response has by default.
            response.Data = KData.GetJson(dt);

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Returns the Platby rows of the target number that have VychoziUcet "a", after the same
        /// permission check and substitute-number handling as the other bank-account operations.
        /// </summary>
        public string GetVychoziBankUcetRequest()
        {
            string token = this.GetTokenFromHeader();
            KSWebAPI_Response response;
            RequestData resp = new RequestData();

            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opStart);

            if (opStart.Error)
            {
                return opStart.ErrorText;
            }

            string user = opStart.User;
            decimal osCislo = (decimal)opStart.Os_cislo;

            #region "Pristupova prava"

            if (!PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
            {
                KSWebAPI_Response respNoPrav = this._getMissingPermissionResponse();
                return new JavaScriptSerializer().Serialize(respNoPrav);
            }

            if (Globals.Zastupovany != 0)
                osCislo = Globals.Zastupovany;

            #endregion

            KSWebAPI_Parameters searchParams = new KSWebAPI_Parameters();
            searchParams.ItemGroup = "Platby";
            searchParams.Items = "CisloPlatby, CisloBanky, Iban, Swift, VarSymb, SpecSymb";
            // osCislo is inserted as a bare number, and VychoziUcet is matched as the quoted text
            // "a".
            searchParams.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": "+osCislo.ToString() +" }, \"and\", { \"Item\": \"VychoziUcet\", \"Operator\": \"=\", \"Value\": \"a\" }]";
            
            KSData KData = new KSData(KSDataAPI.APIType.MobilApp);
            response = new KSWebAPI_Response();

            System.Data.DataTable dt = null;
            try
            {
                dt = GetDataRequest(searchParams, user);
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);

            }

            // Only CisloPlatby is renamed, to match the CisloUctu name used by PozadavkyZmenaUctu.
            // CisloBanky, VarSymb and SpecSymb keep names that differ from the request's KodBanky,
            // VarSymbol and SpecSymbol.
            dt.Columns["CisloPlatby"].ColumnName = "CisloUctu";
            response.Data = KData.GetJson(dt);

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Lists CisOsoby entries of list type "ba" that have c_pole1 set, ordered by c_pole1 and
        /// given the display pattern "{c_pole1} - {nazev}".
        /// </summary>
        public string GetBankyNazvyRequest()
        {
            string token = this.GetTokenFromHeader();

            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opStart);

            if (opStart.Error) {
                return opStart.ErrorText;
            }
               
            string user = opStart.User;
            decimal osCislo = (decimal) opStart.Os_cislo;

            #region "Pristupova prava"

            if (!PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
            {
                KSWebAPI_Response respNoPrav = this._getMissingPermissionResponse();
                return new JavaScriptSerializer().Serialize(respNoPrav);
            }
            #endregion

            DataTable dt;
            try
            {
                dt = CisOsoby.Seznam(druh_seznamu: "ba",pole_seznam: "nazev,c_pole1",format_nazvu: "{c_pole1} - {nazev}",where_dalsi: "c_pole1 IS NOT NULL",razeni: "c_pole1");
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);

            }
            dt.Columns["cely_nazev"].ColumnName = "CelyNazev";
            dt.Columns["nazev"].ColumnName = "Nazev";
            // c_pole1 is exposed as Kod. The Seznam result must contain all three columns renamed
            // here, or the rename throws outside the try block.
            dt.Columns["c_pole1"].ColumnName = "Kod";
            KSData KData = new KSData(KSDataAPI.APIType.MobilApp);
            KSWebAPI_Response response = new KSWebAPI_Response();
            response.Data = KData.GetJson(dt);

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Works like the bank name list but uses c_pole2 for the filter, the pattern and the
        /// ordering.
        /// </summary>
        public string GetBankySwiftRequest()
        {
            string token = this.GetTokenFromHeader();
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opStart);

            if (opStart.Error) {
                return opStart.ErrorText;
            }
               
            string user = opStart.User;
            decimal osCislo = (decimal) opStart.Os_cislo;

            #region "Pristupova prava"

            if (!PravaAkce.PristupPovolen((int)Permissions.ZmenaUctuWf))
            {
                KSWebAPI_Response respNoPrav = this._getMissingPermissionResponse();
                return new JavaScriptSerializer().Serialize(respNoPrav);
            }
            #endregion

            DataTable dt;
            try
            {
                dt = CisOsoby.Seznam(druh_seznamu: "ba",pole_seznam: "nazev,c_pole2",format_nazvu: "{c_pole2} - {nazev}",where_dalsi: "c_pole2 IS NOT NULL",razeni: "c_pole2");
            }
            catch (Exception ex)
            {
                KSWebAPI_Response respProcEx = this._ProcessException(ex, user);
                return new JavaScriptSerializer().Serialize(respProcEx);
            }
            dt.Columns["cely_nazev"].ColumnName = "CelyNazev";
            dt.Columns["nazev"].ColumnName = "Nazev";
            // c_pole2 is exposed as Swift, so this list and the name list differ only in this
            // column.
            dt.Columns["c_pole2"].ColumnName = "Swift";
            KSData KData = new KSData(KSDataAPI.APIType.MobilApp);
            KSWebAPI_Response response = new KSWebAPI_Response();
            response.Data = KData.GetJson(dt);

            return new JavaScriptSerializer().Serialize(response);
        }

        /// <summary>
        /// Unlike the other operations, this one builds a RequestData with the caller's token and
        /// returns the string from resp.Process directly, without wrapping it in a
        /// KSWebAPI_Response here.
        /// </summary>
        public string GetWFNastaveniRequests(int id_poz, string typ)
        {
            string token = this.GetTokenFromHeader();
            KSWebAPIMob.OperationContractStart opStart = new KSWebAPIMob.OperationContractStart();
            OnOperationContractStart(token, ref opStart);

            if (opStart.Error) {
                return opStart.ErrorText;
            }

            RequestData resp = new RequestData();
            resp.Token = token;
            resp.ItemGroup = "WorkflowNastaveniUI";
            var jsonOptions = new Dictionary<string, string>();
            jsonOptions.Add("IdPozadavku", id_poz.ToString());
            jsonOptions.Add("TypPozadavku", typ);
            // JsonConvert serializes the dictionary, so id 42 and type "x" give
            // {"IdPozadavku":"42","TypPozadavku":"x"}. Quotes inside typ are escaped rather than
            // produced by string replacement.
            resp.JsonOptions = JsonConvert.SerializeObject(jsonOptions);
            resp.Items = "Stranka,NazevKontrolky,Vlastnost,Hodnota";
            return resp.Process();

        }
        #endregion
    }
}
