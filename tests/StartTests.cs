/*
 * Drives one request to each hosted service through the shared fixture: the REST service's page,
 * stylesheet and script, a mobile Login for an unknown user, and a data API call. It checks the
 * status, content type and body of each. Every reply must then carry each header from the
 * replyHeaders configuration section, and the message inspector is also called directly on a bare
 * message.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Channels;
using AlriDor.AS.WCF;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>
    /// xUnit gives every class in the services collection the same ServiceFixture through the
    /// constructor.
    /// </summary>
    [Collection("services")]
    public class StartTests
    {
        readonly ServiceFixture services;

        public StartTests(ServiceFixture services)
        {
            this.services = services;
        }

        [Fact]
        public void OneCallOfEachServiceIsServedWithTheConfiguredReplyHeaders()
        {
            var page = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/", accept: null);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            // The content type is compared by prefix, so a charset parameter after the media type
            // still passes.
            Assert.StartsWith("text/html", page.Content.Headers.ContentType.ToString());
            string html = page.Content.ReadAsStringAsync().Result;
            Assert.Contains("Stylesheet1.css", html);
            Assert.Contains("Autentizace", html);

            var css = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/Stylesheet1.css", accept: null);
            Assert.StartsWith("text/css", css.Content.Headers.ContentType.ToString());
            var js = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/script.js", accept: null);
            Assert.StartsWith("application/javascript", js.Content.Headers.ContentType.ToString());
            Assert.Contains("addEventListener", js.Content.ReadAsStringAsync().Result);

            // Login's own error reply (unknown user), not a fault of the host.
            var login = services.Send(HttpMethod.Post, "KSWebAPIMob.svc/Login", "{\"username\":\"st.nobody\",\"password\":\"x\",\"loginAuthcode\":\"\",\"verification\":\"st.nobody\"}");
            JObject reply = ServiceFixture.Json(login);
            Assert.Equal(400, (int)reply["ErrorCode"]);
            Assert.Equal("Neplatné přihlašovací údaje.", (string)reply["ErrorMessage"]);

            // Mono has no security context, so the data API finds no user.
            var data = services.Send(HttpMethod.Post, "KSWebAPI.svc/GetData", "{\"ItemGroup\":\"KmenoveUdaje\",\"Items\":\"OsCislo\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, data.StatusCode);
            // The error body is a JSON string, so it is parsed before the comparison.
            Assert.Equal("Nebyl zjištěn uživatel!", (string)JToken.Parse(data.Content.ReadAsStringAsync().Result));

            var headers = (NameValueCollection)ConfigurationManager.GetSection("replyHeaders");
            // Without this check, an empty section would let the loop below pass with nothing
            // tested.
            Assert.NotEmpty(headers);
            foreach (var response in new[] { page, css, js, login, data })
                foreach (string name in headers)
                    Assert.Equal(headers[name], response.Headers.GetValues(name).Single());

            // A reply that has no HTTP property yet gets one with the headers.
            Message bare = Message.CreateMessage(MessageVersion.None, "x");
            // The inspector is called with no host and a null correlation state.
            new CustomHeaderMessageInspector(new Dictionary<string, string> { { "Referrer-Policy", "no-referrer" } }).BeforeSendReply(ref bare, null);
            Assert.Equal("no-referrer", ((HttpResponseMessageProperty)bare.Properties[HttpResponseMessageProperty.Name]).Headers["Referrer-Policy"]);
        }
    }
}
