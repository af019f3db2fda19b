/*
 * Checks over real HTTP, on the shared ServiceFixture, that data operations of the REST and mobile
 * services pass the token check and are then refused by the licence check. Tokens are minted
 * locally with TokenManager.Create, so no sign-in round trip is needed. The REST test also calls
 * KSWebAPIRest.FinalResponse directly inside an OperationContextScope to see how error messages
 * map to status codes. The last test reads the REST service's audit file for the request and
 * response lines of a refused call.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Web;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using WCFLib.KSWebAPI.RESTApi;
using Newtonsoft.Json.Linq;
using WCFLib.KSWebAPI.Token;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>Every data call through the services ends at the licence refusal: no extension is active.</summary>
    [Collection("services")]
    public class LicenceTests
    {
        const string Refusal = "Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření: ";
        readonly ServiceFixture services;

        public LicenceTests(ServiceFixture services)
        {
            this.services = services;
        }

        /// <summary>
        /// Passes the user name as both the first and the last argument and null as the second;
        /// osCislo defaults to empty.
        /// </summary>
        static string Token(string user, string osCislo = "") => new TokenManager().Create(user, null, osCislo, user);

        [Fact]
        public void RestSelectInsertUpdateAndDeleteWithAValidTokenEndAt400WithTheLicenceMessage()
        {
            string token = Token("restuser");
            var replies = new[]
            {
                services.Send(HttpMethod.Get, "KSWebAPIRest.svc/Kontakty", bearer: token),
                services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Kontakty", "{\"OsCislo\": 501}", "text/plain", token),
                services.Send(HttpMethod.Put, "KSWebAPIRest.svc/Kontakty?JsonSearchCriteria=" + Uri.EscapeDataString("{\"Item\":\"OsCislo\",\"Value\":501}"), "{\"Hodnota\": \"x\"}", "text/plain", token),
                services.Send(HttpMethod.Delete, "KSWebAPIRest.svc/Kontakty?JsonSearchCriteria=" + Uri.EscapeDataString("{\"Item\":\"OsCislo\",\"Value\":501}"), bearer: token),
            };
            // Select is refused with a list of five extensions, while Insert, Update and Delete
            // name only two; Math.Min maps reply 0 to the first text and replies 1 to 3 to the
            // second.
            string[] extensions = { "'KS webAPI Free', 'KS webAPI Reader', 'KS webAPI Writer', 'Mobilní aplikace', 'Konektor'.", "'KS webAPI Writer', 'Konektor'." };
            for (int i = 0; i < replies.Length; i++)
            {
                // The refusal shows both as HTTP 400 and as StatusCode "400" in the JSON body, and
                // every reply carries X-Content-Type-Options: nosniff.
                Assert.Equal(HttpStatusCode.BadRequest, replies[i].StatusCode);
                JObject body = JObject.Parse(replies[i].Content.ReadAsStringAsync().Result);
                Assert.Equal("400", (string)body["StatusCode"]);
                Assert.True((bool)body["IsError"]);
                Assert.Equal(Refusal + extensions[Math.Min(i, 1)], (string)body["ErrorMessage"]);
                Assert.Equal("nosniff", replies[i].Headers.GetValues("X-Content-Type-Options").Single());
            }

            // Behind the licence: a refused operation and a duplicate keep their own status.
            var channel = (IContextChannel)new WebChannelFactory<IKSWebAPIRest>(new WebHttpBinding(), services.BaseAddress).CreateChannel();
            // FinalResponse writes to WebOperationContext.Current, which needs an operation
            // context; a scope over a client channel supplies one without a real request.
            using (new OperationContextScope(channel))
            {
                var rest = new KSWebAPIRest();
                // The status is chosen from the error text: a refused operation gives 405 and an
                // existing record 409, and the 409 is also set on the outgoing HTTP response.
                Assert.Equal("405", rest.FinalResponse(new KSWebAPI_Response { IsError = true, ErrorMessage = "Není povoleno provádět operaci Insert." }, OperationType.Insert).StatusCode);
                Assert.Equal("409", rest.FinalResponse(new KSWebAPI_Response { IsError = true, ErrorMessage = "Záznam již v databázi existuje." }, OperationType.Insert).StatusCode);
                Assert.Equal(HttpStatusCode.Conflict, WebOperationContext.Current.OutgoingResponse.StatusCode);
            }
        }

        [Fact]
        public void MobileHomeDataWithAValidTokenEndsAtTheLicenceMessage()
        {
            // The mobile service answers with a JSON string rather than an object, so the body is
            // parsed as a token and cast to string.
            var reply = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/GetHomeData", bearer: Token("mobuser", "502"));
            // The token gate reads the active deputy through GetDataRequest, which refuses first.
            string body = (string)JToken.Parse(reply.Content.ReadAsStringAsync().Result);
            Assert.Equal("Nastala chyba v inicializační části contractu:" + Refusal + "'KS webAPI Free', 'KS webAPI Reader', 'KS webAPI Writer', 'Mobilní aplikace', 'Konektor'.", body);
        }

        [Fact]
        public void DataCallsWriteTheirRequestAndReplyLinesToTheServiceAuditFile()
        {
            // The path is relative to the working directory, and the file name holds the REST
            // service name.
            string file = Path.GetFullPath(Path.Combine("audit", "KSAS__KSWebAPIRest_N73.log"));
            services.Send(HttpMethod.Get, "KSWebAPIRest.svc/Vzdelani?Items=Obor", bearer: Token("audituser"));
            string[] lines = File.ReadAllLines(file).Where(l => l.Contains("UserName: audituser")).ToArray();
            // A query without criteria still logs a request line with length 0; the refusal is
            // logged as a response with StatusCode 500, while the first test's REST replies carry
            // 400.
            Assert.Contains(lines, l => l.Contains(" INFO | Request | UserName: audituser | ItemGroup: Vzdelani | OperationType: Select | SearchCriteriaLength: 0"));
            Assert.Contains(lines, l => l.Contains(" ERROR | Response | UserName: audituser | ItemGroup: Vzdelani | OperationType: Select | StatusCode: 500 | IsError: True | Message: " + Refusal));
        }
    }
}
