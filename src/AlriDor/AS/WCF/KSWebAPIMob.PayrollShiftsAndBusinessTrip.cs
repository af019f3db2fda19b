/*
 * Serves mobile requests for pay, shift, absence-code, employee-search and business-trip data, and
 * returns each result as JSON text. Six operations begin with OnOperationContractStart and return
 * its ErrorText when Error is set. Two lookups instead check the header token with TokenManager
 * and return TokenExpired JSON when verification is empty. Reads fill KSWebAPI_Parameters
 * (ItemGroup, Items, JSON criteria or options) and call GetDataRequest; exceptions go to
 * _ProcessException, whose serialized result is returned instead. Successful paths put JSON text
 * into KSWebAPI_Response.Data, set StatusCode "200", call OnOperationContractEnd and serialize the
 * response, so the payload is JSON nested inside JSON.
 */
using AlriDor.Extensions;
using AlriDor.KSDataAPI;
using AlriDor.Sluzebky;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using WCFLib;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.MobileApp.models;
using WCFLib.KSWebAPI.Token;
using WCFLib.Sluzebky;

namespace AlriDor.AS.WCF
{
  public partial class KSWebAPIMob : KSWebAPI, IKSWebAPIMob
  {
    /// <summary>
    /// Returns the caller's "VyplListky" periods from the last 24 months, each paired with Hruba
    /// and Cista from "KumulacePoVyuctovani", grouped by year. The personal number comes from the
    /// token context (startStr.Os_cislo), so .Value throws if the context has none.
    /// </summary>
    public string GetPayrollRequests()
    {
      var token = GetTokenFromHeader();
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(token, ref startStr);
      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      var parameters = new KSWebAPI_Parameters();
      decimal os_cislo;
      parameters.ItemGroup = "VyplListky";
      parameters.Items = "OsCislo,Obdobi";
      // The cutoff is midnight today minus 24 months, and the same value limits both queries,
      // Obdobi in the first and Datum in the second.
      var dt = DateTime.Now.Date.AddMonths(-24);
      os_cislo = startStr.Os_cislo.Value;
      // The criteria form a JSON array of two conditions joined by "and". The number goes in
      // unquoted and the date as a quoted yyyy-MM-dd string.
      parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " },\"and\", {\"Item\":\"Obdobi\", \"Operator\": \">=\", \"Value\": \"" + dt.ToString("yyyy-MM-dd") + "\"} ]";
      DataTable tbl_output_vyplatnilistky_list = null;
      try
      {
        tbl_output_vyplatnilistky_list = GetDataRequest(parameters, User);
      }
      catch (Exception ex)
      {
        var _exerp_vyp = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_vyp);
      } // try

      // A new parameters object keeps the first query's ItemGroup, Items and criteria from
      // carrying over into the second request.
      parameters = new KSWebAPI_Parameters();
      parameters.ItemGroup = "KumulacePoVyuctovani";
      parameters.Items = "OsCislo,Datum,Hruba,Cista";
      parameters.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " },\"and\", {\"Item\":\"Datum\", \"Operator\": \">=\", \"Value\": \"" + dt.ToString("yyyy-MM-dd") + "\"} ]";
      DataTable tbl_output_kumulace_po_vyuctovani = null;
      try
      {
        tbl_output_kumulace_po_vyuctovani = GetDataRequest(parameters, User);
      }
      catch (Exception ex)
      {
        var _exerp_kumpovyuctovani = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_kumpovyuctovani);
      } // try

      // Clone copies only the schema and no rows. DataType can be changed only while a column
      // holds no data, so the columns are retyped first and the rows are imported afterwards.
      // ImportRow then stores Hruba and Cista as decimal, so the Field<Decimal?> reads below
      // succeed.
      var dt_kumulace_po_vyuctovani_konverze = tbl_output_kumulace_po_vyuctovani.Clone();
      dt_kumulace_po_vyuctovani_konverze.Columns["Hruba"].DataType = typeof(decimal);
      dt_kumulace_po_vyuctovani_konverze.Columns["Cista"].DataType = typeof(decimal);
      for (int i = 0; i < tbl_output_kumulace_po_vyuctovani.Rows.Count; i++)
        dt_kumulace_po_vyuctovani_konverze.ImportRow(tbl_output_kumulace_po_vyuctovani.Rows[i]);

      // For each period row, Brutto and Netto come from the first accumulation row whose OsCislo
      // matches and whose Datum equals Obdobi exactly. No match yields 0 through DefaultIfEmpty,
      // and a DBNull amount yields null. Mesic is the month name in the current culture. Periods
      // from two different years give two groups: the newer year comes first, with its periods
      // newest first.
      var listkyPoRocich = tbl_output_vyplatnilistky_list.AsEnumerable().Select(p => new { Obdobi = p.Field<DateTime>("Obdobi"), Rok = p.Field<DateTime>("Obdobi").Year, Mesic = p.Field<DateTime>("Obdobi").ToString("MMMM"), Brutto = dt_kumulace_po_vyuctovani_konverze.AsEnumerable().Where(aa => aa.Field<Decimal>("OsCislo") == os_cislo && aa.Field<DateTime>("Datum") == p.Field<DateTime>("Obdobi")).Select(aaa => aaa.Field<Decimal?>("Hruba")).DefaultIfEmpty(default(decimal)).FirstOrDefault(), Netto = dt_kumulace_po_vyuctovani_konverze.AsEnumerable().Where(aa => aa.Field<Decimal>("OsCislo") == os_cislo && aa.Field<DateTime>("Datum") == p.Field<DateTime>("Obdobi")).Select(aaa => aaa.Field<Decimal?>("Cista")).DefaultIfEmpty(default(decimal)).FirstOrDefault() }).GroupBy((x) => x.Obdobi.Year).Select(listky2 => new { Rok = listky2.Key, Listky = listky2.OrderByDescending(x => x.Obdobi).ToList() }).OrderByDescending(x => x.Rok);

      var oJS = new KSWebAPI_Response();
      // Obdobi values inside the anonymous objects are written by JavaScriptSerializer in its
      // "\/Date(ms)\/" form.
      oJS.Data = new JavaScriptSerializer().Serialize(listkyPoRocich);
      oJS.StatusCode = "200";
      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    } //GetPayrollRequests


    /// <summary>
    /// Returns the shift schedule for the given personal number and CisloPom over a date range. It
    /// is a JSON array of all-day calendar events, one per "RozvrhySmen" row.
    /// </summary>
    public string GetRozvrhySmenRequests(decimal oscislo, short cislopom, DateTime datumod, DateTime datumdo)
    {
      var token = GetTokenFromHeader();
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(token, ref startStr);
      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      DataTable output_rozvrhy_smen;
      var osItem = new KSWebAPI_Parameters();
      osItem.ItemGroup = "RozvrhySmen";
      osItem.Items = "OsCislo,CisloPom, Datum, Delka, Svatek, Zacatek";
      // OsCislo is sent as a bare number, while CisloPom is sent as a quoted string.
      osItem.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + oscislo.ToString() + " },\"and\", {\"Item\":\"CisloPom\", \"Operator\": \"=\", \"Value\": \"" + cislopom.ToString() + "\"} ]";
      // The range goes in JsonOptions rather than the search criteria. "0" is not a DateTime
      // format specifier, so the six zeros are copied literally after the date and the time of day
      // is dropped.
      osItem.JsonOptions = "{ \"DatumOd\": \"" + datumod.ToString("yyyy-MM-dd 000000") + "\" ,\"DatumDo\": \"" + datumdo.ToString("yyyy-MM-dd 000000") + "\"} ";
      output_rozvrhy_smen = null;
      try
      {
        output_rozvrhy_smen = GetDataRequest(osItem, User);
      }
      catch (Exception ex)
      {
        var _exerp_prules = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_prules);
      } // try

      var vlastnosti = new StringBuilder();
      var events = new StringBuilder();
      // Each row becomes a hand-built object. id is the date in the culture's short date pattern
      // ("d"). title is Delka with two decimals ("N2"), e.g. 7.5 becomes "7.50". isAllDay is the
      // quoted string "true". start and end are the same midnight timestamp.
      for (var i = 0; i < output_rozvrhy_smen.Rows.Count; i++)
      {
        var dr = output_rozvrhy_smen.Rows[i];
        var datum = Convert.ToDateTime(dr["Datum"]);
        var delka = dr["Delka"].SafeDecimal(0);

        // vlastnosti is rebuilt for each row so every object holds only its own properties, while
        // events accumulates across all rows.
        vlastnosti = new StringBuilder();
        var id = datum.ToString("d");
        var title = delka.ToString("N2");
        var isAllDay = true;
        var start = datum;
        var end = datum;
        var start_ = start.ToString("yyyy-MM-ddTHH:mm:ss");
        var end_ = end.ToString("yyyy-MM-ddTHH:mm:ss");
        vlastnosti.Append("\"id\":\"" + id + "\"");
        vlastnosti.Append(",\"title\":\"" + title + "\""); ;
        vlastnosti.Append(",\"isAllDay\":\"" + isAllDay.ToString().ToLower() + "\"");
        vlastnosti.Append(",\"start\":\"" + start_ + "\"");
        vlastnosti.Append(",\"end\":\"" + end_ + "\"");

        events.Append("{" + vlastnosti.ToString() + "}");
        // A comma goes only between objects, never after the last one, so zero rows give "[]" and
        // the array stays valid JSON.
        if (i + 1 < output_rozvrhy_smen.Rows.Count)
          events.Append(",");
      }
      string rData = "[" + events.ToString() + "]";

      var oJS = new KSWebAPI_Response();
      // Data carries the hand-built array text directly, with no second serialization step.
      oJS.Data = rData;
      oJS.StatusCode = "200";
      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    }

    //podrucna metoda neni vhodne bazovat na tokenu v header Authorization
    public bool _isTokenVerified(string token)
    {
      // Any non-empty GetVerification result counts as verified, and null or empty gives false.
      var tm = new TokenManager(token);
      return !string.IsNullOrEmpty(tm.GetVerification());
    }

    /// <summary>
    /// Lists "DochazkoveKody" entries (VyrKod, Nazev, Zpusob), filtered only by the option
    /// KodyProPozadavekNepritomnost = "a". There are no per-employee criteria.
    /// </summary>
    public string GetKodyAbsRequests()
    {
      var token = GetTokenFromHeader();
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(token, ref startStr);
      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      DataTable output_kody_abs_c_druhy;
      var osItem = new KSWebAPI_Parameters();
      osItem.ItemGroup = "DochazkoveKody";
      osItem.Items = "VyrKod,Nazev,Zpusob";
      osItem.JsonOptions = "{ \"KodyProPozadavekNepritomnost\": \"a\"} ";

      output_kody_abs_c_druhy = null;
      try
      {
        output_kody_abs_c_druhy = GetDataRequest(osItem, User);
      }
      catch (Exception ex)
      {
        var _exerp_bo = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_bo);
      } // try

      var o = new KSData(APIType.WebAPI, "");
      var oJS = new KSWebAPI_Response();
      // KSData.GetJson converts the whole table to JSON with Microsoft date format. The KSData
      // instance here serves only for this conversion.
      oJS.Data = o.GetJson(output_kody_abs_c_druhy, Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat);
      oJS.StatusCode = "200";
      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    }

    /// <summary>
    /// Returns the "VyplListky" rows, including Listek, for the caller and one period.
    /// </summary>
    public string GetVyplListekRequests(string obdobi)
    {
      var token = GetTokenFromHeader();
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(token, ref startStr);
      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      var os_cislo = startStr.Os_cislo.Value;
      var o = new KSData(APIType.WebAPI, "");
      // obdobi must be "month-year": part [0] is the month and part [1] the year, and the day is
      // always 1. A value without '-' or with non-numeric parts throws here, outside the try
      // block.
      var o_obdobi = new DateTime(Convert.ToInt32(obdobi.Split('-')[1]), Convert.ToInt32(obdobi.Split('-')[0]), 1);
      var osItem = new KSWebAPI_Parameters();
      osItem.ItemGroup = "VyplListky";
      osItem.Items = "OsCislo,Obdobi,Listek";
      osItem.JsonSearchCriteria = "[{ \"Item\": \"OsCislo\", \"Operator\": \"=\", \"Value\": " + os_cislo.ToString() + " }, \"and\", { \"Item\": \"Obdobi\", \"Operator\": \"=\", \"Value\": \"" + o_obdobi.ToString("yyyy-MM-dd") + "\" }]";
      DataTable tbl_output_vyplatnilistky_vyp_list = null;
      try
      {
        tbl_output_vyplatnilistky_vyp_list = GetDataRequest(osItem, User);
      }
      catch (Exception ex)
      {
        var _exerp_or = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_or);
      } // try

      var result = string.Empty;
      if (tbl_output_vyplatnilistky_vyp_list.Rows.Count > 0)
        result = tbl_output_vyplatnilistky_vyp_list.Rows[0]["Listek"].SafeString();
      var oJS = new KSWebAPI_Response();
      // Data is the whole filtered table serialized, so an empty match still returns status "200"
      // with an empty result.
      oJS.Data = o.GetJson(tbl_output_vyplatnilistky_vyp_list, Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat);
      oJS.StatusCode = "200";

      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    } //GetVyplListekRequests

    /// <summary>
    /// Searches "KmenoveUdaje" by a name pattern with EvidStavZam "1" and returns OsCislo, Jmeno,
    /// Prijmeni plus a computed CeleJmeno.
    /// </summary>
    public string ZamPodleVzoruRequests(string pattern)
    {
      var token = GetTokenFromHeader();
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(token, ref startStr);
      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      var osItem = new KSWebAPI_Parameters();
      osItem.ItemGroup = "KmenoveUdaje";
      // The options are written with single quotes, and every ' is then replaced by ".
      // JavaScriptStringEncode runs first and turns apostrophes and quotes in the pattern into
      // escapes, so they don't become stray double quotes. A null pattern becomes an empty string.
      osItem.JsonOptions = ("{ 'HledaniJmenoPrijmeni':'" + (pattern == null ? "" : HttpUtility.JavaScriptStringEncode(pattern)) + "','EvidStavZam':'1'}").Replace("'", "\"");
      osItem.Items = "OsCislo, Jmeno, Prijmeni";
      DataTable dtData = null;
      try
      {
        dtData = GetDataRequest(osItem, User);
      }
      catch (Exception ex)
      {
        var _exerp_vyp = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_vyp);
      } // try

      // An expression column is evaluated by the DataTable on read, e.g. Jmeno "A" and Prijmeni
      // "B" give "B A". It is therefore included in the GetJson output.
      dtData.Columns.Add(new DataColumn("CeleJmeno", typeof(string), "Prijmeni + ' ' + Jmeno"));
      osItem.JsonSearchCriteria = "";

      var oRaw = new KSData(APIType.WebAPI, "");
      var oJS = new KSWebAPI_Response();
      oJS.Data = oRaw.GetJson(dtData, Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat);
      oJS.StatusCode = "200";
      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    }

    /// <summary>
    /// Returns the "SluzCestyCiselnikStravovaniZahranicni" list (Zeme, ZemeDisplay). The verified
    /// token string is passed to GetDataRequest and _ProcessException where other operations pass
    /// startStr.User.
    /// </summary>
    public string SlcCisZemiStravZahrRequests()
    {
      var tm = new TokenManager(GetTokenFromHeader());
      var token = tm.GetVerification();

      if (string.IsNullOrEmpty(token))
        return new TokenExpired().JSON();

      var os_cislo = tm.GetOsCislo().SafeDecimal(0);

      var param = new KSWebAPI_Parameters();
      param.ItemGroup = "SluzCestyCiselnikStravovaniZahranicni";
      param.Items = "Zeme,ZemeDisplay";

      DataTable output_zeme_stravovani = null;
      try
      {
        output_zeme_stravovani = GetDataRequest(param, token);
      }
      catch (Exception ex)
      {
        var _exerp_vyp = _ProcessException(ex, token);
        return new JavaScriptSerializer().Serialize(_exerp_vyp);
      } // try

      var oJS = new KSWebAPI_Response();
      var o = new KSData(APIType.WebAPI, "");
      oJS.Data = o.GetJson(output_zeme_stravovani, Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat);
      oJS.StatusCode = "200";

      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);
    }

    /// <summary>
    /// Inserts a business trip into "SluzebniCestyNepovolene". The steps run in order: read the
    /// body, start the operation, choose the personal number, validate the dates and the free-term
    /// check, choose CisloPom, add vehicle data, add companions, then insert.
    /// </summary>
    public string InsertSluzebku()
    {
      // Null passes through unchanged. Otherwise the value is rounded to 2 places away from zero
      // and capped at 999.99, e.g. 5.125 becomes 5.13 and 1234.5 becomes 999.99.
      decimal? roundSpotrebaDecimal(decimal? value)
      {
        if (!value.HasValue)
          return value;

        value = decimal.Round(value.Value, 2, MidpointRounding.AwayFromZero);
        if (value > 999.99m)
          return 999.99m;

        return value;
      }

      var context = WebOperationContext.Current.IncomingRequest;
      // The raw body bytes are decoded as UTF-8 and deserialized into SluzCestaW. The header token
      // then overwrites any Token the body carried.
      var body = OperationContext.Current.RequestContext.RequestMessage.GetBody<byte[]>();
      var req = Encoding.UTF8.GetString(body);
      var data = new JavaScriptSerializer().Deserialize<SluzCestaW>(req);

      decimal? os_cislo;

      var token = GetTokenFromHeader();
      data.Token = token;

      var tmVoViewpointu = new TokenManager();
      tmVoViewpointu.LoadToken(data.Token);
      var startStr = new KSWebAPIMob.OperationContractStart();
      OnOperationContractStart(tmVoViewpointu.Token, ref startStr);

      if (startStr.Error)
        return startStr.ErrorText;
      var User = startStr.User;
      os_cislo = startStr.Os_cislo;

      // A nonzero Globals.Zastupovany replaces the token's personal number for every later step,
      // including the term check and the transport lookup.
      if (Globals.Zastupovany != 0)
        os_cislo = Globals.Zastupovany;


      // The codes in DruhDopr are split on commas and matched exactly as split, with no trimming.
      var druhpop = data.DruhDopr.Split(',');
      var parameters = new KSWebAPI_Parameters
      {
        ItemGroup = "SluzebniCestyNepovolene"
      };

      // Every value is stored as a string. DatOd and DatDo become the date with a zero time in
      // current-culture ToString, and the times go separately as HH:mm. A null os_cislo gives an
      // empty string.
      var odata = new Dictionary<string, string>
      {
        { "OsCislo", os_cislo.ToString() },
        { "Zdroj", data.Zdroj},
        { "Typ", data.Typ},
        { "DatOd", data.DatOd.Date.ToString() },
        { "DatDo", data.DatDo.Date.ToString() },
        { "CasOd", data.DatOd.ToString("HH:mm") },
        { "CasDo", data.DatDo.ToString("HH:mm") },
        { "PocMisto", data.PocMisto.ToString() },
        { "KonMisto", data.KonMisto.ToString() },
        { "Cil", data.Cil }
      };

      if (data.CilZeme != null)
        odata.Add("CilZeme", data.CilZeme.Zeme);

      odata.Add("Ucel", data.Ucel);
      odata.Add("DruhDopr", data.DruhDopr);

      // == Vkladame namísto zastupovaného pracovníka v rámci zastupů === //
      if (Globals.OsCisloAktUserNeboZastupovany == os_cislo)
        odata.Add("SouhlDne", DateTime.Today.ToString());


      // Kontrola zda datum platné a datum od je před, než datum do
      if (data.DatOd.Date == data.DatDo.Date)
      {
        // On the same day, the times are compared as zero-padded 24-hour "HH:mm" strings, which
        // sort like times, e.g. "09:30" before "14:00". Equal times pass.
        if (data.DatOd.ToString("HH:mm").CompareTo(data.DatDo.ToString("HH:mm")) > 0)
        {

          var error = new KSWebAPI_Response()
          {
            StatusCode = "400",
            ErrorCode = 423,
            ErrorMessage = "čas od > čas do!"
          };
          return new JavaScriptSerializer().Serialize(error);

        }
      }
      else
      {
        // On different days only the dates are compared, and a later DatOd date is rejected with
        // code 423.
        if (data.DatOd.Date > data.DatDo.Date)
        {
          var error = new KSWebAPI_Response()
          {
            StatusCode = "400",
            ErrorCode = 423,
            ErrorMessage = "datum od > datum do!"
          };
          return new JavaScriptSerializer().Serialize(error);
        }
      }

      var date = "";
      // A false result from of_TerminVolny is returned with code 422. This response sets
      // ErrorText, while the date checks above set ErrorMessage.
      if (!SlcFunkce.of_TerminVolny(os_cislo.Value, 0, data.DatOd.Date, data.DatOd.ToString("HH:mm"), data.DatDo.Date, data.DatDo.ToString("HH:mm"), ref date))
      {
        var error = new KSWebAPI_Response()
        {
          StatusCode = "400",
          ErrorCode = 422,
          ErrorText = "V systému již existuje služební cesta v daném termínu"
        };
        return new JavaScriptSerializer().Serialize(error);
      }

      string cisloPom = null;
      // The client's CisloPom is used only when parameter SlcVyberPomeru is "a" and a value was
      // sent. Otherwise Platny_Pomer supplies the relationship valid today, and if it returns
      // false, CisloPom is added as null.
      if (Parametry.ParametrCti("SlcVyberPomeru") == "a" && data.CisloPom != null)
      {
        cisloPom = data.CisloPom;
      }
      else
      {

        if (Funkce.Prac_pom.Platny_Pomer(os_cislo.Value, DateTime.Today, out short cislopom, out string _, out string _))
        {
          cisloPom = cislopom.ToString(); //vyplni se zakladni pomer
        }
      }

      odata.Add("CisloPom", cisloPom);


      // The person's transport kinds supply Kod and VyberVozu, which decide whether vehicle fields
      // are sent.
      var ddp = WCFLib.KSWebAPI.MobileApp.Sluzebky._getDruhyDopravy(os_cislo.Value, User, GetDataRequest);
      // seznam druhu dopravy
      var takeTravelVehicle = false;

      // A code not in the list, or an empty field, has no row and counts like a row whose
      // VyberVozu is not "n".
      foreach (var kod in druhpop)
      {
        // SingleOrDefault throws if two rows share one Kod.
        var row = ddp.AsEnumerable().SingleOrDefault(r => r.Field<string>("Kod") == kod);
        var takeVehicleTxt = row?.Field<string>("VyberVozu");

        // Only an explicit "n" means no vehicle. The first code that isn't "n" sets the flag, e.g.
        // codes "X,AUV" with X = "n" and AUV = "a" give true.
        if (takeVehicleTxt != "n")
        {
          takeTravelVehicle = true;
          break;
        }
      }

      if (takeTravelVehicle)
      {
        // The check is against "" only, so a null Spz still adds Spz and CisloPoj, both as null.
        if (data.Spz != "")
        {
          odata.Add("Spz", data.Spz);
          odata.Add("CisloPoj", data.CisloPoj);
        }

        // Fuel and consumption are sent only for AUV, NAV or MOV. SpotrebaMesto and SpotrebaMimo
        // are sent only when Zakaznik.IsSR() is true, while PrumSpotreba is always sent in this
        // branch.
        if (druhpop.Contains("AUV") || druhpop.Contains("NAV") || druhpop.Contains("MOV"))
        {
          odata.Add("PohonnaHmota", data.PohonnaHmota.Nazev);

          if (Zakaznik.IsSR())
          {
            odata.Add("SpotrebaMesto", roundSpotrebaDecimal(data.SpotrebaMesto).ToString());
            odata.Add("SpotrebaMimo", roundSpotrebaDecimal(data.SpotrebaMimo).ToString());
          }

          odata.Add("PrumSpotreba", roundSpotrebaDecimal(data.PrumSpotreba).ToString());
        }
      }

      var i = 0;
      var spolucestujici = string.Empty;

      if (data.Spolucestujici != null)
      {
        // Each companion appends "Prijmeni J." with the initial of Jmeno upper-cased, separated by
        // commas, plus a key Spolu1, Spolu2, … holding their OsCislo. Two companions give "P A.,Q
        // B." with Spolu1 and Spolu2.
        foreach (var spolud in data.Spolucestujici)
        {
          i++;
          spolucestujici += $"{spolud.Prijmeni} {StringExtensions.FirstCharToUpper(spolud.Jmeno).Substring(0, 1)}.";

          if (i < data.Spolucestujici.Count)
            spolucestujici += ",";

          odata.Add($"Spolu{i}", spolud.OsCislo.ToString());
        }
      }

      // Spolucestujici is always present and stays empty when there are no companions. EvCislo is
      // always "0".
      odata.Add("Spolucestujici", spolucestujici);
      odata.Add("EvCislo", "0");

      // The dictionary becomes a flat JSON object of strings. Each key is added once along every
      // path, so Add never meets a duplicate.
      var vstup = new JavaScriptSerializer().Serialize(odata);
      parameters.JsonChangeData = vstup;

      KSWebAPI_Response responseData = null;
      try
      {
        // The insert response is returned as _ProcessRequest built it, without the "200" that the
        // read operations set.
        responseData = _ProcessRequest(parameters, KSDataAPI.OperationType.Insert, User);
      }
      catch (Exception ex)
      {
        var _exerp_vyp = _ProcessException(ex, User);
        return new JavaScriptSerializer().Serialize(_exerp_vyp);
      } // try

      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(responseData);
    }

    public string GetPozadavekSluzcDruhyDopravyRequests()
    {
      var tm = new TokenManager(GetTokenFromHeader());
      var token = tm.GetVerification();

      if (string.IsNullOrEmpty(token))
        return new TokenExpired().JSON();

      var os_cislo = tm.GetOsCislo().SafeDecimal(0);
      var oJS = new KSWebAPI_Response();

      var parameters = new KSWebAPI_Parameters();
      parameters.ItemGroup = "SluzCestyCiselnikDruhDopravy";
      parameters.Items = "Kod, Nazev, VyberVozu, KmPov";
      try
      {
        // Data comes from Sluzebky.getDruhyDopravy, given the token's personal number, the
        // verified token and GetDataRequest as the fetch delegate. InsertSluzebku uses
        // _getDruhyDopravy with the same delegate to get a table.
        oJS.Data = WCFLib.KSWebAPI.MobileApp.Sluzebky.getDruhyDopravy(os_cislo, token, GetDataRequest);
      }
      catch (Exception ex)
      {
        var _exerp_vyp = _ProcessException(ex, token);
        return new JavaScriptSerializer().Serialize(_exerp_vyp);
      } // try

      oJS.StatusCode = "200";

      OnOperationContractEnd();
      return new JavaScriptSerializer().Serialize(oJS);

    }
  } // KSWebAPIMob
}
