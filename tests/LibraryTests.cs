/*
 * Tests the library API directly, without HTTP: the session registry in AsLoggerService, the
 * Helper string, date, working-day, feature and role methods, and the KSWebAPIAudit writer.
 * Session tests get a check from GetControllCheck and pass it to LogIn. They then find the new
 * Seance in the static SeznamUzivatelu list by its UserGuid and move its LastActivity back to test
 * the idle window of CheckAsCredential. Audit tests tag their lines with a fresh GUID user name so
 * they can pick them out of log files that other writers also append to. A setting fixed in
 * App.config is varied through OtherConfig, which runs a static callback in a second AppDomain.
 */
#pragma warning disable CS0618 // Helper is marked Obsolete on purpose.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using AlriDor.AS.ASClasses;
using AlriDor.AS.Extensions;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>The library classes other programs call directly: AsLoggerService and Helper.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// Every session test uses the same station, number 42 and KSDB, so the check differs only
        /// by user; the second test shows that LogIn refuses a check made for another user.
        /// </summary>
        static string Check(string user) => AsLoggerService.GetControllCheck("PC1", 42, user, "KSDB");

        [Fact]
        public void AsLoggerService_LogsInChecksAndDisconnects()
        {
            string check = Check("novak");
            // With instance 0, LogIn returns a credential whose SmallCheckSum equals the check
            // passed in and registers a Seance under the credential's UserGuid.
            AsCredential credential = AsLoggerService.LogIn("PC1", 42, "novak", "KSDB", check, 0);
            // SeznamUzivatelu is static and shared by every test in the process, so the session is
            // found by its own UserGuid, not by position or user name.
            Seance seance = AsLoggerService.SeznamUzivatelu.Single(s => s.UserGuid == credential.UserGuid);
            Assert.Equal(check, credential.SmallCheckSum);
            Assert.Equal("novak", seance.UserName);

            // Thirty seconds back stays inside the 600 s offset passed next; the assertion after
            // the call shows that a passing check moves LastActivity up to about now.
            seance.LastActivity = DateTime.Now.AddSeconds(-30);
            Assert.True(AsLoggerService.CheckAsCredential(check, credential.UserGuid, 600));
            Assert.True(seance.LastActivity > DateTime.Now.AddSeconds(-5));

            // Disconnect answers true for a known check and guid, and takes the Seance out of the
            // registry.
            Assert.True(AsLoggerService.Disconnect(check, credential.UserGuid));
            Assert.DoesNotContain(seance, AsLoggerService.SeznamUzivatelu);
        }

        [Fact]
        public void AsLoggerService_RefusesWrongCheckOtherInstanceAndIdleSession()
        {
            // The check of another user, and the right check with instance 1.
            Assert.Throws<AsCredentialException>(() => AsLoggerService.LogIn("PC1", 42, "svoboda", "KSDB", Check("novak"), 0));
            // The check matches this user, yet instance 1 is refused, so a correct check alone
            // does not sign in.
            Assert.Throws<AsCredentialException>(() => AsLoggerService.LogIn("PC1", 42, "svoboda", "KSDB", Check("svoboda"), 1));

            // Idle for 100 s with a 60 s offset: refused and dropped.
            AsCredential credential = AsLoggerService.LogIn("PC1", 42, "svoboda", "KSDB", Check("svoboda"), 0);
            Seance seance = AsLoggerService.SeznamUzivatelu.Single(s => s.UserGuid == credential.UserGuid);
            seance.LastActivity = DateTime.Now.AddSeconds(-100);
            // Removal is a side effect of the failing check itself; no Disconnect call is made
            // before the registry is inspected.
            Assert.False(AsLoggerService.CheckAsCredential(credential.SmallCheckSum, credential.UserGuid, 60));
            Assert.DoesNotContain(seance, AsLoggerService.SeznamUzivatelu);
        }

        [Fact]
        public void Helper_TimesDatesAndStrings()
        {
            Assert.True("12:30:45".IsTime());
            // IsTime accepts both the colon form and the six-digit form of the same time.
            Assert.True("123045".IsTime());
            // ToTime puts the parsed time onto today's date, so the expected value is built from
            // DateTime.Today rather than a fixed day.
            Assert.Equal(DateTime.Today.AddHours(7).AddMinutes(30).AddSeconds(15), "07:30:15".ToTime());
            Assert.Equal(DateTime.Today.AddHours(7).AddMinutes(30).AddSeconds(15), "073015".ToTime());

            // The 250 ms part shows that ToCustomString drops milliseconds: 9:05:07.250 becomes
            // 090507 after the date and a space.
            var date = new DateTime(2024, 3, 5, 9, 5, 7, 250);
            Assert.Equal("2024-03-05 090507", date.ToCustomString());
            Assert.Equal("2024-03-05 090507", ((DateTime?)date).ToCustomString());
            Assert.Equal("2024-03-05", ((DateTime?)date).ToShortCustomString());
            // A null DateTime? is formatted as today's date rather than as an empty string.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), ((DateTime?)null).ToShortCustomString());
            // ToDate reads back the ToCustomString layout, so the two round-trip at whole-second
            // precision.
            Assert.Equal(new DateTime(2024, 3, 5, 9, 5, 7), "2024-03-05 090507".ToDate());

            // NullOrTrimed trims both ends but keeps inner spaces; a null string stays null, while
            // a null short? becomes 0.
            Assert.Equal("a b", "  a b ".NullOrTrimed());
            Assert.Null(((string)null).NullOrTrimed());
            Assert.Equal((short)0, ((short?)null).NullOrTrimed());
            // A tab counts as whitespace, so a string of only spaces and tabs is empty once
            // trimmed.
            Assert.True(" \t".IsNullOrEmptyTrimed());
            Assert.False(" x ".IsNullOrEmptyTrimed());
        }

        [Fact]
        public void Helper_RuleCases_SevenCharacterTimeAndMonth13()
        {
            // A seven-character time without a leading zero is not a time; ToTime then gives
            // DateTime.MinValue instead of throwing, and ToDate does the same for month 13.
            Assert.False("9:05:00".IsTime());
            Assert.Equal(DateTime.MinValue, "9:05:00".ToTime());
            Assert.Equal(DateTime.MinValue, "2024-13-05 090507".ToDate());
        }

        [Fact]
        public void Helper_WorkingDays()
        {
            // A Saturday and the Monday two days after it, both at 10:00; the expected results
            // keep that time of day.
            var saturday = new DateTime(2024, 3, 9, 10, 0, 0);
            var monday = new DateTime(2024, 3, 11, 10, 0, 0);
            Assert.False(saturday.IsPracovniDen());
            Assert.True(monday.IsPracovniDen());
            // NextPracovniDen returns the day itself when it already qualifies and otherwise moves
            // forward; NextNepracovniDen from the Monday lands on the next Saturday, seven days
            // after the one above.
            Assert.Equal(monday, saturday.NextPracovniDen());
            Assert.Equal(monday, monday.NextPracovniDen());
            Assert.Equal(saturday.AddDays(7), monday.NextNepracovniDen());
            Assert.Equal(saturday, saturday.NextNepracovniDen());
        }

        [Fact]
        public void Helper_FeaturesAndModules()
        {
            Assert.True(Helper.IsEnabled("MobilniAplikace"));
            // Allowed only for a listed customer, and no customer is the current one.
            Assert.False(Helper.IsEnabled("WebAuthn"));
            // An unknown feature or module name answers false rather than throwing.
            Assert.False(Helper.IsEnabled("Neexistuje"));
            Assert.False(Helper.HasModul("Notifikace"));
        }

        [Fact]
        public void Helper_Roles()
        {
            // The role list is compared in order, so a different order fails the test even with
            // the same roles.
            Assert.Equal(new[] { "MobilniAplikace", "WebAuthn", "Administratori", "Vsichni" }, Helper.GetAllRoles());
            Assert.True(Helper.RoleExists("Administratori"));
            // Members come back upper-case, and FindUsersInRole matches the lower-case fragment
            // against them.
            Assert.Equal(new[] { "ADMIN", "SPRAVCE" }, Helper.GetUsersInRole("Administratori"));
            Assert.Equal(new[] { "SPRAVCE" }, Helper.FindUsersInRole("Administratori", "spr"));
            // IsUserInRole trims and ignores case but needs the whole name, so a prefix is not a
            // member; Vsichni admits any user.
            Assert.True(Helper.IsUserInRole(" admin ", "Administratori"));
            Assert.False(Helper.IsUserInRole("adm", "Administratori"));
            Assert.True(Helper.IsUserInRole("kdokoli", "Vsichni"));
        }

        [Fact]
        public void Helper_RuleCase_UnknownRole()
        {
            Assert.False(Helper.RoleExists("Neznama"));
            Assert.False(Helper.IsUserInRole("ADMIN", "Neznama"));
            // For an unknown role FindUsersInRole gives null while GetUsersInRole gives an empty
            // list, so callers must handle both shapes.
            Assert.Null(Helper.FindUsersInRole("Neznama", "ADMIN"));
            Assert.Empty(Helper.GetUsersInRole("Neznama"));
        }
    }

    /// <summary>KSWebAPIAudit over Audit, with "AuditEnabled" true as in App.config.</summary>
    public class AuditTests
    {
        /// <summary>
        /// Joins the text of every file in the relative audit folder, or gives empty when the
        /// folder is missing, so a test can check that a marker appears in none of them.
        /// </summary>
        static string AuditFolderText() =>
            Directory.Exists("audit") ? string.Concat(Directory.GetFiles("audit").Select(File.ReadAllText)) : "";

        [Fact]
        public void KSWebAPIAudit_WritesRequestResponseAndAuthenticateLines()
        {
            // The GUID-based name lets the test pick its own lines out of a log that other tests
            // also write to.
            string user = "audit-" + Guid.NewGuid().ToString("N");
            KSWebAPIAudit.WriteRequest(user, "Zamestnanci", OperationType.Select, new KSWebAPI_Parameters { JsonSearchCriteria = "[1]" });
            KSWebAPIAudit.WriteResponse(user, "Zamestnanci", OperationType.Select, new KSWebAPI_Response { StatusCode = "200", Message = "ok" }, "");
            KSWebAPIAudit.WriteAuthenticate(user, "odmítnuto", true);

            // The file name joins the configured AuditPath, a KSAS__ prefix, ASInfo.ServiceName
            // and the suffix _N73.log.
            string file = Path.Combine(ConfigurationManager.AppSettings["AuditPath"], "KSAS__" + ASInfo.ServiceName + "_N73.log");
            string[] lines = File.ReadAllLines(file).Where(l => l.Contains(user)).ToArray();
            // Exactly three lines carry the user, in call order; the request line logs only the
            // criteria length, 3 for the text [1], not the criteria themselves.
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("INFO | Request | UserName: " + user + " | ItemGroup: Zamestnanci | OperationType: Select | SearchCriteriaLength: 3", lines[0]);
            Assert.EndsWith("INFO | Response | UserName: " + user + " | ItemGroup: Zamestnanci | OperationType: Select | StatusCode: 200 | IsError: False | Message: ok", lines[1]);
            // With true as its third argument, WriteAuthenticate logs at ERROR with IsError True.
            Assert.EndsWith("ERROR | Authenticate | UserName: " + user + " | IsError: True | Message: odmítnuto", lines[2]);
        }

        [Fact]
        public void KSWebAPIAudit_WritesNothingWhenOff()
        {
            string user = "audit-" + Guid.NewGuid().ToString("N");
            // Run returns what the callback stored under out, which proves the second domain
            // really read AuditEnabled as false before writing.
            Assert.Equal("false", OtherConfig.Run("AuditEnabled", "false", user, WriteAllKinds));
            Assert.DoesNotContain(user, AuditFolderText());
        }

        static void WriteAllKinds()
        {
            // Runs inside the second AppDomain, so it is static and gets the user name only
            // through the domain data under in.
            string user = (string)AppDomain.CurrentDomain.GetData("in");
            AppDomain.CurrentDomain.SetData("out", ConfigurationManager.AppSettings["AuditEnabled"]);
            KSWebAPIAudit.WriteRequest(user, "Zamestnanci", OperationType.Select, new KSWebAPI_Parameters());
            KSWebAPIAudit.WriteResponse(user, "Zamestnanci", OperationType.Select, new KSWebAPI_Response(), "");
            KSWebAPIAudit.WriteAuthenticate(user, "x");
            // All four write methods are called, so the test fails if any of them writes while
            // auditing is off.
            KSWebAPIAudit.Write(user, "x");
        }
    }

    /// <summary>
    /// Mono's ConfigurationManager.RefreshSection does nothing and AppSettings is read-only, so code that
    /// needs another app setting runs in a second AppDomain whose configuration file is this one's with
    /// the setting changed.
    /// </summary>
    static class OtherConfig
    {
        /// <summary>Runs callback there with input under the domain data "in"; returns what it leaves under "out".</summary>
        public static object Run(string key, string value, object input, CrossAppDomainDelegate callback)
        {
            string config = Path.GetTempFileName();
            // The pattern captures the quoted key and the value=" opening as group 1 and replaces
            // only the text up to the closing quote, so other settings keep their values.
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),
                "(\"" + key + "\" value=\")[^\"]*\"", "${1}" + value + "\""));
            // The new domain shares the base directory so it can load the same assemblies, but
            // reads the rewritten configuration file.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain(key + "=" + value, null, setup);
            try
            {
                // Input and output cross the domain boundary, so they must be serializable or
                // marshal-by-reference; strings and string arrays qualify.
                domain.SetData("in", input);
                domain.DoCallBack(callback);
                return domain.GetData("out");
            }
            finally
            {
                // Unloading in finally drops the domain and its static state even when the
                // callback throws; the temporary config file is deleted after that.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }
}
