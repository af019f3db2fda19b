using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace WCFLib.Tests
{
    [Collection("services")]
    public class StartTests
    {
        readonly ServiceFixture services;

        public StartTests(ServiceFixture services)
        {
            this.services = services;
        }

        [Fact]
        public void RestHomePageStylesheetAndScriptComeWithTheirContentTypesAndReplyHeaders()
        {
            var page = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/", accept: null);
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.StartsWith("text/html", page.Content.Headers.ContentType.ToString());
            string html = page.Content.ReadAsStringAsync().Result;
            Assert.Contains("Stylesheet1.css", html);
            Assert.Contains("Autentizace", html);
            Assert.Equal("*", page.Headers.GetValues("Access-Control-Allow-Origin").Single());

            var css = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/Stylesheet1.css", accept: null);
            Assert.StartsWith("text/css", css.Content.Headers.ContentType.ToString());
            var js = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/script.js", accept: null);
            Assert.StartsWith("application/javascript", js.Content.Headers.ContentType.ToString());
            Assert.Contains("addEventListener", js.Content.ReadAsStringAsync().Result);
        }
    }
}
