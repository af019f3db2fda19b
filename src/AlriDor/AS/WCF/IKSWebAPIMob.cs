/*
 * Declares the HTTP routes of the mobile-app service. Each operation's UriTemplate is the path and
 * query that clients call, and the C# method name plays no part in the URL, so renaming a method
 * keeps its route while editing a template breaks clients. Query parameters bind by name through
 * WCF's query-string converter: a parameter left out arrives as its type's default (null, 0, false
 * or DateTime.MinValue), and a value that does not convert fails the request before the operation
 * runs. The POST operations declare no parameters, so WCF binds nothing from their body. Every
 * answer is a .NET string serialized as JSON, so the client receives a quoted JSON string literal
 * and must decode it before parsing the JSON inside.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AlriDor.AS.WCF
{
    /// <summary>
    /// The mobile-app API. Every operation answers a JSON string, mostly a serialized
    /// KSWebAPI_Response. Operations that read the request body (the JSON of the request,
    /// read as raw bytes) are POST at their name; the others are GET at their name, with their
    /// parameters as query parameters (dates as yyyy-MM-dd or ISO 8601).
    /// </summary>
    [ServiceContract]
    public interface IKSWebAPIMob
    {
        // Sign-in, tokens and WebAuthn. Login and GetWebauthnRegistrationState read
        // their JSON body; the refresh token travels in a cookie.

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Login", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Login();

        /// <summary>
        /// A GET with no parameters, so WCF binds nothing from the query or body. Its only input is
        /// what the request carries besides those, such as the refresh-token cookie named in the
        /// section comment.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "RenewAccessToken", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string RenewAccessToken();

        /// <summary>
        /// Stays a GET like RenewAccessToken. Turning it into a WebInvoke POST would make clients
        /// switch verb, because WCF answers a request with the wrong verb with 405 Method Not
        /// Allowed.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "RenewLogin", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string RenewLogin();

        [OperationContract]
        [WebGet(UriTemplate = "Logout", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Logout();

        /// <summary>
        /// A POST despite the "Get" in its name: the WebInvoke verb decides, not the name, and a
        /// GET to this route is refused with 405.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "GetWebauthnRegistrationState", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetWebauthnRegistrationState();

        // Home data, personal file, employment and pay. These and all below want
        // "Authorization: Bearer <access token>".

        [OperationContract]
        [WebGet(UriTemplate = "GetHomeData", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetHomeData();

        /// <summary>
        /// Nothing in this URL selects whose file is read, because the template has no query
        /// variables.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetMyFileData", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetMyFileData();

        [OperationContract]
        [WebGet(UriTemplate = "GetMyPomery", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetMyPomery();

        [OperationContract]
        [WebGet(UriTemplate = "GetPomeryAktRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPomeryAktRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetMyPracPostupy", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetMyPracPostupy();

        [OperationContract]
        [WebGet(UriTemplate = "GetAktualniObdobiRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAktualniObdobiRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetAnniversaryRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAnniversaryRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetPayrollRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPayrollRequests();

        /// <summary>
        /// obdobi is a plain string, so WCF checks no format. The text reaches the operation as
        /// sent, after URL decoding, and a request without ?obdobi= passes null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetVyplListekRequests?obdobi={obdobi}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVyplListekRequests(string obdobi);

        /// <summary>
        /// Each parameter is converted separately. cislopom is a short, so cislopom=40000 exceeds
        /// 32767 and fails the request. oscislo=abc fails the decimal conversion. Leaving out
        /// datumdo binds DateTime.MinValue, not an error.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetRozvrhySmenRequests?oscislo={oscislo}&cislopom={cislopom}&datumod={datumod}&datumdo={datumdo}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetRozvrhySmenRequests(decimal oscislo, short cislopom, DateTime datumod, DateTime datumdo);

        [OperationContract]
        [WebGet(UriTemplate = "GetKodyAbsRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetKodyAbsRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetLegislativa", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetLegislativa();

        [OperationContract]
        [WebGet(UriTemplate = "GetDovolenaPrehledRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetDovolenaPrehledRequest();

        // Subordinates and employee search.

        [OperationContract]
        [WebGet(UriTemplate = "GetemployeesRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetemployeesRequests();

        /// <summary>
        /// The query is split on '&amp;' before binding, so a pattern containing '&amp;', '#' or
        /// '+' must be percent-encoded. For example, ?pattern=a&amp;b binds pattern as "a" and
        /// treats b as a separate query parameter.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ZamPodleVzoruRequests?pattern={pattern}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string ZamPodleVzoruRequests(string pattern);

        // Requests: lists, statistics and details.

        [OperationContract]
        [WebGet(UriTemplate = "GetMyPozadavkyRequests?datumod={datumod}&datumdo={datumdo}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetMyPozadavkyRequests(DateTime datumod, DateTime datumdo);

        /// <summary>
        /// As in GetMyPozadavkyRequests, nothing in the template requires datumod to be earlier
        /// than datumdo. A range left out entirely arrives as two DateTime.MinValue values.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavkyKReseniRequests?datumod={datumod}&datumdo={datumdo}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavkyKReseniRequests(DateTime datumod, DateTime datumdo);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavkyOstatnichRequests?datumod={datumod}&datumdo={datumdo}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavkyOstatnichRequests(DateTime datumod, DateTime datumdo);

        /// <summary>
        /// Takes the same two date parameters as the three request lists above, so a client can
        /// pass one range to all four routes.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavkyStatiska?datumod={datumod}&datumdo={datumdo}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavkyStatiska(DateTime datumod, DateTime datumdo);

        /// <summary>
        /// id_poz is an int. Leaving it out binds 0, and a value above 2147483647 or a non-number
        /// fails the request before the operation runs.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekDovolenaDetailRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekDovolenaDetailRequests(int id_poz);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekAbsenceDetailRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekAbsenceDetailRequests(int id_poz);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcDetailRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcDetailRequests(int id_poz);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekZmenaOsUdajuDetailRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekZmenaOsUdajuDetailRequests(int id_poz);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekStornoAbsenceDetailRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekStornoAbsenceDetailRequests(int id_poz);

        /// <summary>
        /// The value binds only from the query name id_puvodni_poz. A client that sends id_poz, as
        /// the detail routes use, does not set it, so it arrives as 0.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekyStornoKAbsenci?id_puvodni_poz={id_puvodni_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekyStornoKAbsenci(int id_puvodni_poz);

        /// <summary>
        /// Follows the same id_poz binding as the detail routes above: 0 when left out.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetZmenaUctuDetail?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetZmenaUctuDetail(int id_poz);

        // Workflow: states, their change and settings. ZmenaStavu reads its JSON body.

        [OperationContract]
        [WebGet(UriTemplate = "GetWFVyberStavuRequests?id_poz={id_poz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetWFVyberStavuRequests(int id_poz);

        /// <summary>
        /// Declares no parameter, unlike GetWFVyberStavuRequests beside it, so WCF binds no id_poz
        /// from the query. Whatever identifies the request must travel in the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ZmenaStavu", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string ZmenaStavu();

        /// <summary>
        /// Two independent query values. Leaving out typ passes null and leaving out id_poz passes
        /// 0; neither makes the route unmatched.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetWFNastaveniRequests?id_poz={id_poz}&typ={typ}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetWFNastaveniRequests(int id_poz, string typ);

        // Filing requests; each reads its JSON body.

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertVacation", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertVacation();

        /// <summary>
        /// Like every filing route in this section, it has no parameter to bind, so a client
        /// calling it with GET gets 405 rather than reaching the operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertNepritomnost", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertNepritomnost();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertSluzebku", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertSluzebku();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertZmenaOsUdaju", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertZmenaOsUdaju();

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertPozadavekZmenaUctu", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertPozadavekZmenaUctu();

        /// <summary>
        /// The route text is written exactly as in the template, lowercase first letter included,
        /// and clients call that text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "insertStornoAbsence", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string insertStornoAbsence();

        // Form data for the requests: personal data, bank account and code lists.

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekZmenaOsUdajuFormDataRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekZmenaOsUdajuFormDataRequests();

        /// <summary>
        /// This group of parameterless GETs returns form and code-list data; WCF binds nothing from
        /// the URL for any of them.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetCiselnikZdravPojRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetCiselnikZdravPojRequest();

        [OperationContract]
        [WebGet(UriTemplate = "GetCiselnikStatniPrislusnostRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetCiselnikStatniPrislusnostRequest();

        [OperationContract]
        [WebGet(UriTemplate = "GetVychoziBankUcetRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVychoziBankUcetRequest();

        [OperationContract]
        [WebGet(UriTemplate = "GetBankyNazvyRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetBankyNazvyRequest();

        [OperationContract]
        [WebGet(UriTemplate = "GetBankySwiftRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetBankySwiftRequest();

        // Business-trip helpers.

        [OperationContract]
        [WebGet(UriTemplate = "SlcCisZemiStravZahrRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string SlcCisZemiStravZahrRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcDruhyDopravyRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcDruhyDopravyRequests();

        /// <summary>
        /// The dates are DateTime, so WCF rejects a malformed dat_od or dat_do. cas_od and cas_do
        /// are strings and pass through unchecked, or as null when left out. jen_dostupna binds
        /// false when left out. Any list inside druhy or spolucestujici is split by the operation,
        /// not by WCF.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcVozidlaRequests?druhy={druhy}&jen_dostupna={jen_dostupna}&spolucestujici={spolucestujici}&dat_od={dat_od}&cas_od={cas_od}&dat_do={dat_do}&cas_do={cas_do}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcVozidlaRequests(string druhy, bool jen_dostupna, string spolucestujici, DateTime dat_od, String cas_od, DateTime dat_do, String cas_do);

        /// <summary>
        /// The plate number is a free string. Spaces and reserved characters in spz must be
        /// percent-encoded, and a request without spz passes null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcVozidloInfoRequests?spz={spz}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcVozidloInfoRequests(string spz);

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcFormParamRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcFormParamRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetPozadavekSluzcCisPhmRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetPozadavekSluzcCisPhmRequests();

        // Notice board and surveys. The Insert operations read their JSON body.

        [OperationContract]
        [WebGet(UriTemplate = "GetVyveskyRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVyveskyRequest();

        /// <summary>
        /// id_vyveska binds 0 when left out. The same applies to the document and detail routes of
        /// the notice below.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetVyveskaImageRequest?id_vyveska={id_vyveska}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVyveskaImageRequest(int id_vyveska);

        [OperationContract]
        [WebGet(UriTemplate = "GetVyveskaDataDokument?id_vyveska={id_vyveska}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVyveskaDataDokument(int id_vyveska);

        [OperationContract]
        [WebGet(UriTemplate = "GetVyveskaDetailRequest?id_vyveska={id_vyveska}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetVyveskaDetailRequest(int id_vyveska);

        /// <summary>
        /// No parameter is declared, so which notice is marked read can only come from the JSON
        /// body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertVyveskaPrecteno", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertVyveskaPrecteno();

        /// <summary>
        /// Mirrors InsertVyveskaPrecteno: same verb, same absence of bound parameters, so the
        /// notice is identified in the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertVyveskaZobrazeno", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertVyveskaZobrazeno();

        [OperationContract]
        [WebGet(UriTemplate = "GetAnketyRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAnketyRequest();

        /// <summary>
        /// id_anketa follows the int rule: 0 when left out, and a failed request when it does not
        /// parse.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetAnketaImageRequest?id_anketa={id_anketa}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAnketaImageRequest(int id_anketa);

        [OperationContract]
        [WebGet(UriTemplate = "GetAnketaDetailRequest?id_anketa={id_anketa}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAnketaDetailRequest(int id_anketa);

        /// <summary>
        /// The answers to a survey come only in the body, because the route binds nothing from the
        /// query.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertAnketaOdpovedi", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertAnketaOdpovedi();

        // Attendance terminal. cisloPom -1 means the employment valid today; WCF's
        // query-string converter gives 0 when the parameter is left out, so a client
        // that means "valid today" sends -1. InsertDochazkaTerminal reads its JSON body.

        [OperationContract]
        [WebGet(UriTemplate = "GetDochazkaTerminalData?cisloPom={cisloPom}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetDochazkaTerminalData(short cisloPom = -1);

        [OperationContract]
        [WebGet(UriTemplate = "GetTerminalServerTimeData", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetTerminalServerTimeData();

        /// <summary>
        /// The only terminal route that reads a body. The two terminal reads around it take
        /// cisloPom from the query instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "InsertDochazkaTerminal", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string InsertDochazkaTerminal();

        /// <summary>
        /// Bound like GetDochazkaTerminalData. A request with no query string binds cisloPom as 0,
        /// while ?cisloPom=-1 binds -1; the C# default of -1 on the parameter is never applied by
        /// WCF.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetDochazkaTerminalDnesniDenData?cisloPom={cisloPom}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetDochazkaTerminalDnesniDenData(short cisloPom = -1);

        /// <summary>
        /// obdobi is bound as in GetVyplListekRequests: unchecked text, or null when left out.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetDochazkaMesicniData?obdobi={obdobi}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetDochazkaMesicniData(string obdobi);

        // Deputies. ZastupyZapnutiRequest reads its JSON body.

        [OperationContract]
        [WebGet(UriTemplate = "GetZastupyZamestnancePovoleneRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetZastupyZamestnancePovoleneRequests();

        [OperationContract]
        [WebGet(UriTemplate = "GetAktivniZastupRequests", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string GetAktivniZastupRequests();

        /// <summary>
        /// Switching a deputy on is a POST with a JSON body, while its listing routes above are
        /// parameterless GETs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "ZastupyZapnutiRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string ZastupyZapnutiRequest();

        /// <summary>
        /// A GET with no parameters, so switching off takes no input from the URL or body.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ZastupyVypnutiRequest", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string ZastupyVypnutiRequest();
    }
}
