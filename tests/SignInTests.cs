/*
 * Drives the mobile and REST sign-in paths end to end. Users are inserted directly into
 * prtl_users, uzivatele or webapi_users, the services are called over HTTP, and both the reply and
 * the stored rows are checked. Each test uses its own logins and numbers because every test shares
 * one database. Tokens are minted with TokenManager, and Resigned rewrites a token's payload and
 * signs it again with TokenSecret to build a correctly signed token that is only expired. A
 * successful sign-in ends at the licence refusal rather than at data, and the TypOvereni ad path
 * runs in a second AppDomain through OtherConfig.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using AlriDor;
using Newtonsoft.Json.Linq;
using WCFLib.KSWebAPI.Token;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>Sign-in and tokens of the mobile and REST services, over HTTP.</summary>
    [Collection("services")]
    public class SignInTests
    {
        const string Licence = "Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření";
        readonly ServiceFixture services;

        public SignInTests(ServiceFixture services)
        {
            this.services = services;
        }

        static void PortalUser(string login, int osCislo, string password, DateTime hesloOd, string zamek = "n", string aktivovan = "a")
        {
            // The password is stored as the Sha384 hash from HashAndCrypto with 44 as third
            // argument; heslo_od is written as yyyy-MM-dd, spatne_heslo starts as NULL, and zamek
            // and aktivovan default to n and a.
            TestData.Execute("INSERT INTO prtl_users (login, os_cislo, typ, heslo, heslo_od, spatne_heslo, zamek, aktivovan) VALUES (@p0, @p1, 'i', @p2, @p3, NULL, @p4, @p5)",
                login, osCislo, HashAndCrypto.GetHash(password, HashAndCrypto.HashType.Sha384, 44), hesloOd.ToString("yyyy-MM-dd"), zamek, aktivovan);
        }

        JObject Login(string login, string password)
        {
            // verification is set to the login, and loginAuthcode is empty.
            var body = new JObject { ["username"] = login, ["password"] = password, ["loginAuthcode"] = "", ["verification"] = login };
            return ServiceFixture.Json(services.Send(HttpMethod.Post, "KSWebAPIMob.svc/Login", body.ToString()));
        }

        /// <summary>The token with its payload changed and signed again with the configured secret.</summary>
        static string Resigned(string token, Action<JObject> change)
        {
            // A token has three dot-separated parts; the header is kept, the payload is re-encoded
            // without whitespace, and a new HMAC-SHA256 signature is computed over header.payload.
            string[] parts = token.Split('.');
            var payload = JObject.Parse(new TokenManager().Decode(token));
            change(payload);
            // Base64url: padding stripped, + turned into - and / into _.
            Func<byte[], string> b64 = b => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string signed = parts[0] + "." + b64(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["TokenSecret"])))
                return signed + "." + b64(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
        }

        [Fact]
        public void LoginWithTheRightPasswordPassesTheCredentialCheckAndEndsAtTheLicence()
        {
            PortalUser("si.right", 4101, "Heslo-1", DateTime.Today);
            // The counter starts at 2 so the test can see that a correct login clears it to NULL.
            TestData.Execute("UPDATE prtl_users SET spatne_heslo = 2 WHERE login = 'si.right'");

            JObject reply = Login("si.right", "Heslo-1");

            // The credential check passes, so the reply carries the licence refusal with
            // StatusCode 500 rather than a sign-in error.
            Assert.StartsWith(Licence, (string)reply["ErrorMessage"]);
            Assert.Equal("500", (string)reply["StatusCode"]);
            Assert.Equal(DBNull.Value, TestData.Scalar("SELECT spatne_heslo FROM prtl_users WHERE login = 'si.right'"));
        }

        [Fact]
        public void LoginRefusesAnAccountNotActivatedLockedOrWithAnExpiredPassword()
        {
            PortalUser("si.inactive", 4102, "Heslo-2", DateTime.Today, aktivovan: "n");
            PortalUser("si.locked", 4103, "Heslo-3", DateTime.Today, zamek: "a");
            // A password set 91 days ago is refused as expired, while one set today is accepted.
            PortalUser("si.expired", 4104, "Heslo-4", DateTime.Today.AddDays(-91));

            foreach (var (login, password, error) in new[] { ("si.inactive", "Heslo-2", "Účet není aktivován"), ("si.locked", "Heslo-3", "Účet je zablokován"), ("si.expired", "Heslo-4", "Platnost hesla vypršela") })
            {
                JObject reply = Login(login, password);
                Assert.Equal(error, (string)reply["ErrorMessage"]);
                // All three refusals share ErrorCode 400 and differ only in their message.
                Assert.Equal(400, (int)reply["ErrorCode"]);
            }
        }

        [Fact]
        public void WrongPasswordsCountUpAndLockTheAccountAfterLockAfterWrongPasswords()
        {
            PortalUser("si.wrong", 4105, "Heslo-5", DateTime.Today);

            // Each wrong password adds one to spatne_heslo, and zamek turns to a on the fifth;
            // after that even the correct password is refused as locked.
            for (int i = 1; i <= 5; i++)
            {
                Assert.Equal("Neplatné přihlašovací údaje.", (string)Login("si.wrong", "spatne")["ErrorMessage"]);
                Assert.Equal(i, Convert.ToInt32(TestData.Scalar("SELECT spatne_heslo FROM prtl_users WHERE login = 'si.wrong'")));
                Assert.Equal(i < 5 ? "n" : "a", TestData.Scalar("SELECT zamek FROM prtl_users WHERE login = 'si.wrong'"));
            }
            Assert.Equal("Účet je zablokován", (string)Login("si.wrong", "Heslo-5")["ErrorMessage"]);
        }

        /// <summary>TypOvereni "ad": KSWebAPIMob.Authenticate signs in through SpravaUziv against uzivatele, in a second AppDomain.</summary>
        [Fact]
        public void WithTypOvereniAdTheUzivateleRowSignsInAndAWrongPasswordIsRefused()
        {
            // The uzivatele row holds a Sha384 hash with 0 as third argument, unlike the 44 used
            // for prtl_users.
            TestData.Execute("INSERT INTO uzivatele (login, heslo, os_cislo, zamek) VALUES (@p0, @p1, @p2, 'n')", "si.ad", HashAndCrypto.GetHash("Ad-Heslo", HashAndCrypto.HashType.Sha384, 0), 4112);

            object replies = OtherConfig.Run("TypOvereni", "ad", "si.ad", SignInRightAndWrong);

            // Four values per attempt, in the order StatusCode, Message, ErrorMessage, osCislo:
            // the right password gives 200, login/os_cislo and 4112; the wrong one gives 400 with
            // the message and leaves osCislo null, which becomes an empty string.
            Assert.Equal(new[] { "200", "si.ad/4112", null, "4112", "400", null, "Neplatné přihlašovací údaje.", "" }, replies);
        }

        static void SignInRightAndWrong()
        {
            string login = (string)AppDomain.CurrentDomain.GetData("in");
            // Runs in the second AppDomain; both attempts are flattened into one string array so
            // the result can come back through domain data.
            AppDomain.CurrentDomain.SetData("out", new[] { "Ad-Heslo", "spatne" }.SelectMany(password =>
            {
                decimal? osCislo = null;
                // Authenticate is called directly rather than over HTTP, and reports os_cislo
                // through the ref parameter.
                var reply = new AlriDor.AS.WCF.KSWebAPIMob().Authenticate(login, password, "", ref osCislo);
                return new[] { reply.StatusCode, reply.Message, reply.ErrorMessage, osCislo + "" };
            }).ToArray());
        }

        [Fact]
        public void LogoutClearsTheRefreshCookie()
        {
            var reply = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/Logout");

            // Logout answers with exactly one Set-Cookie, which empties refresh_token and sets
            // Max-Age=0.
            string cookie = reply.Headers.GetValues("Set-Cookie").Single();
            Assert.StartsWith("refresh_token=;", cookie);
            Assert.Contains("Max-Age=0", cookie);
        }

        [Fact]
        public void RenewAccessTokenAndRenewLoginWithoutAValidRefreshCookieGiveTheirErrorReplies()
        {
            // With no cookie at all the two endpoints give differently worded errors.
            Assert.Equal("Refresh token is invalid", (string)ServiceFixture.Json(services.Send(HttpMethod.Get, "KSWebAPIMob.svc/RenewAccessToken"))["ErrorMessage"]);
            Assert.Equal("Refresh token není validní", (string)ServiceFixture.Json(services.Send(HttpMethod.Get, "KSWebAPIMob.svc/RenewLogin"))["ErrorMessage"]);

            // An access token placed in the refresh cookie is refused like an invalid one, with
            // 501, so an access token does not serve as a refresh token.
            var forged = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/RenewAccessToken", cookie: "refresh_token=" + new TokenManager().Create("si.renew", null, "4106", "si.renew"));
            Assert.Equal(HttpStatusCode.NotImplemented, forged.StatusCode);
            Assert.Equal("invalid_token", (string)ServiceFixture.Json(forged)["Message"]);
        }

        [Fact]
        public void ARefreshCookieRenewsTheAccessTokenAndTakesRenewLoginToTheLicenceCheck()
        {
            string refresh = new TokenManager().CreateRefreshToken("si.renew", "4106", null, true);

            JObject reply = ServiceFixture.Json(services.Send(HttpMethod.Get, "KSWebAPIMob.svc/RenewAccessToken", cookie: "refresh_token=" + refresh));

            Assert.Equal("200", (string)reply["StatusCode"]);
            // Data is a JSON string holding access_token; the new token carries the same
            // verification and os_cislo as the refresh token.
            var access = new TokenManager((string)JObject.Parse((string)reply["Data"])["access_token"]);
            Assert.Equal("si.renew", access.GetVerification());
            Assert.Equal("4106", access.GetOsCislo());

            // RenewLogin takes the same cookie past its checks and then reads the master data, where the licence stops it.
            var login = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/RenewLogin", cookie: "refresh_token=" + refresh);
            // Unlike GetHomeData, RenewLogin reports the licence refusal as HTTP 500 with a JSON
            // string body, hence the quotes are trimmed.
            Assert.Equal(HttpStatusCode.InternalServerError, login.StatusCode);
            Assert.StartsWith("Požadovaná metoda není k dispozici.", login.Content.ReadAsStringAsync().Result.Trim('"'));
        }

        [Fact]
        public void TheMobileTokenGateRefusesAMissingMalformedTamperedOrExpiredToken()
        {
            string valid = new TokenManager().Create("si.gate", null, "4107", "si.gate");
            // The index points five characters past the last dot, inside the signature; the
            // character there is swapped between A and B, so the format stays valid but the
            // signature no longer matches.
            int at = valid.LastIndexOf('.') + 5;
            string tampered = valid.Substring(0, at) + (valid[at] == 'A' ? 'B' : 'A') + valid.Substring(at + 1);
            // Sets expiration one minute in the past, in ISO form with offset, and signs again so
            // that only the expiry is wrong.
            string expired = Resigned(valid, p => p["expiration"] = DateTimeOffset.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:sszzz"));

            foreach (string bearer in new[] { null, "not-a-token", tampered, expired })
            {
                var reply = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/GetHomeData", bearer: bearer);
                // A missing, malformed, tampered or expired token gets the same 501 and
                // invalid_token, so the reply does not tell them apart.
                Assert.Equal(HttpStatusCode.NotImplemented, reply.StatusCode);
                JObject json = ServiceFixture.Json(reply);
                Assert.Equal("invalid_token", (string)json["Message"]);
                Assert.Equal(501, (int)json["ErrorCode"]);
            }
        }

        [Fact]
        public void AValidBearerTokenPassesTheMobileTokenGateAndEndsAtTheLicence()
        {
            string token = new TokenManager().Create("si.gate", null, "4107", "si.gate");

            var reply = services.Send(HttpMethod.Get, "KSWebAPIMob.svc/GetHomeData", bearer: token);

            // A valid token gets HTTP 200 even though the body is the licence error string.
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            Assert.StartsWith("Nastala chyba v inicializační části contractu:" + Licence, (string)JToken.Parse(reply.Content.ReadAsStringAsync().Result));
        }

        [Fact]
        public void WebauthnRegistrationStateAnswersFromWebauthnCredsAndNeedsOsCislo()
        {
            // Only 4108 has a webauthn_creds row, so 4108 reports true and 4109 false.
            TestData.Execute("INSERT INTO webauthn_creds (os_cislo, credential_id) VALUES (@p0, 'cred-4108')", 4108);

            foreach (var (osCislo, registered) in new[] { ("4108", true), ("4109", false) })
            {
                JObject reply = ServiceFixture.Json(services.Send(HttpMethod.Post, "KSWebAPIMob.svc/GetWebauthnRegistrationState", "{\"os_cislo\":\"" + osCislo + "\"}"));
                Assert.Equal("200", (string)reply["StatusCode"]);
                // Data is itself a JSON string and is parsed again.
                Assert.Equal(registered, (bool)JObject.Parse((string)reply["Data"])["isRegistered"]);
            }

            // Without os_cislo the reply is 400 in the JSON StatusCode.
            JObject missing = ServiceFixture.Json(services.Send(HttpMethod.Post, "KSWebAPIMob.svc/GetWebauthnRegistrationState", "{}"));
            Assert.Equal("400", (string)missing["StatusCode"]);
            Assert.Equal("Missing os_cislo parameter", (string)missing["ErrorMessage"]);
        }

        static void ApiUser(string user, string password, string salt)
        {
            // webapi_users keeps a salted hash from HashAndCryptoClass together with its salt in
            // pws.
            TestData.Execute("INSERT INTO webapi_users (uzivatel, heslo, pws) VALUES (@p0, @p1, @p2)", user, HashAndCryptoClass.GenerateSaltedHashBase64(password, salt), salt);
        }

        [Fact]
        public void RestAutentizaceIssuesATokenValidToItsExpiration()
        {
            ApiUser("si.api", "Api-Heslo", "sul-4110");

            var reply = services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Autentizace", "{\"Username\":\"si.api\",\"Password\":\"Api-Heslo\"}");

            // Success is 201 Created, both as the HTTP status and in the JSON.
            Assert.Equal(HttpStatusCode.Created, reply.StatusCode);
            JObject json = ServiceFixture.Json(reply);
            Assert.Equal(201, (int)json["StatusCode"]);
            string token = (string)json["Token"];
            Assert.Equal("si.api", new TokenManager(token).GetVerification());
            // ValidTo in the reply equals the payload's expiration once both are read as local
            // time.
            DateTime expiration = DateTimeOffset.Parse((string)JObject.Parse(new TokenManager().Decode(token))["expiration"]).LocalDateTime;
            Assert.Equal(expiration, ((DateTime)json["ValidTo"]).ToLocalTime());
        }

        [Fact]
        public void RestAutentizaceRefusesAWrongPasswordNoBodyAndWrongHeaders()
        {
            ApiUser("si.api2", "Api-Heslo", "sul-4111");

            var wrong = services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Autentizace", "{\"Username\":\"si.api2\",\"Password\":\"spatne\"}");
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            // Autentizace reports errors under ErrorText, not ErrorMessage.
            Assert.Equal("Neznámé uživatelské jméno nebo chybné heslo!", (string)ServiceFixture.Json(wrong)["ErrorText"]);

            var empty = services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Autentizace", "");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("Nejsou předány autentizační údaje v request body.", (string)ServiceFixture.Json(empty)["ErrorText"]);

            // The content type must be exactly application/json: adding a charset parameter gives
            // 406, as does an Accept header without application/json.
            var contentType = services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Autentizace", "{\"Username\":\"si.api2\",\"Password\":\"Api-Heslo\"}", contentType: "application/json; charset=utf-8");
            Assert.Equal(HttpStatusCode.NotAcceptable, contentType.StatusCode);
            Assert.Equal("'Content-type' musí být application/json", (string)JToken.Parse(contentType.Content.ReadAsStringAsync().Result));

            var accept = services.Send(HttpMethod.Post, "KSWebAPIRest.svc/Autentizace", "{\"Username\":\"si.api2\",\"Password\":\"Api-Heslo\"}", accept: "text/html");
            Assert.Equal(HttpStatusCode.NotAcceptable, accept.StatusCode);
            Assert.Equal("Header 'Accept' musí obsahovat hodnotu application/json", (string)JToken.Parse(accept.Content.ReadAsStringAsync().Result));
        }

        [Fact]
        public void ARestOperationRefusesAnInvalidTokenAndWithAValidOneReachesProcessRequest()
        {
            // The REST service answers a bad token with 401 and its own message, unlike the mobile
            // service's 501.
            var invalid = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/KmenoveUdaje", bearer: "not-a-token");
            Assert.Equal(HttpStatusCode.Unauthorized, invalid.StatusCode);
            Assert.Equal("Neplatný token.", (string)ServiceFixture.Json(invalid)["ErrorMessage"]);

            var valid = services.Send(HttpMethod.Get, "KSWebAPIRest.svc/KmenoveUdaje", bearer: new TokenManager().Create("si.api", null, "", "si.api"));
            // A valid token reaches the operation, which the licence check then refuses with 400.
            Assert.Equal(HttpStatusCode.BadRequest, valid.StatusCode);
            Assert.StartsWith(Licence, (string)ServiceFixture.Json(valid)["ErrorMessage"]);
        }
    }
}
