/*
 * Calls the WCFLib mobile-app helpers for deputies, surveys, employments, notices, requests,
 * attendance and transport kinds, plus the search-criteria builder, after seeding the rows each
 * case needs with plain SQL. Every helper gets Read and, where it changes data, Write as
 * delegates, so its queries and updates run through KSData.GetData and WriteData as the caller
 * named by User. Rows reads an item group back to check what a helper stored or what built
 * criteria select. Classes in the "services" collection share its fixture and run one at a time.
 * Where a helper changes state, as in the deputy case, its calls must run in the order shown:
 * switch on, read the active deputy, then switch off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AlriDor.AS.WCF;
using AlriDor.KSDataAPI;
using Newtonsoft.Json.Linq;
using WCFLib.KSWebAPI;
using WCFLib.KSWebAPI.MobileApp;
using WCFLib.KSWebAPI.Token;
using Xunit;

namespace WCFLib.Tests
{
    /// <summary>
    /// Behind the licence check: the WCFLib helpers called with a data function that reads and
    /// writes through KSData, on rows each test inserts (keys 6xxx, personal numbers 6xx).
    /// </summary>
    [Collection("services")]
    public class HelperTests
    {
        /// <summary>
        /// Caller login passed to every read and write next to the personal number under test.
        /// </summary>
        const string User = "helperuser";

        /// <summary>
        /// Taking ServiceFixture binds the class to the collection fixture, which xUnit builds once
        /// before these cases and shares with them.
        /// </summary>
        public HelperTests(ServiceFixture services) { }

        /// <summary>
        /// Items is a comma-separated column list: Split plus Trim turns "IdOdpovedi, Odpoved" into
        /// {"IdOdpovedi", "Odpoved"}. The criteria and options JSON reach KSData unchanged.
        /// </summary>
        static DataTable Read(KSWebAPI_Parameters p, string user)
            => new KSData(APIType.MobilApp).GetData(user, p.ItemGroup, p.Items.Split(',').Select(i => i.Trim()).ToArray(), p.JsonSearchCriteria, p.JsonOptions);

        /// <summary>
        /// Write delegate: performs one change through KSData and returns its changed-data JSON.
        /// There is no try here, so an exception from WriteData goes straight back to the calling
        /// helper.
        /// </summary>
        static KSWebAPI_Response Write(KSWebAPI_Parameters p, OperationType operation, string user)
        {
            // The flag is set before WriteData runs, so each call's own DataValidationOnly value
            // governs that write.
            var ksData = new KSData(APIType.MobilApp) { DataValidationOnly = p.DataValidationOnly };
            ksData.WriteData(user, p.ItemGroup, p.JsonChangeData, p.JsonSearchCriteria, operation, p.JsonOptions);
            // StatusCode is always "200" here, so the "400" and "409" results in the survey case
            // come from the helper itself, not from this delegate.
            return new KSWebAPI_Response { StatusCode = "200", Data = ksData.JsonChangedData };
        }

        /// <summary>
        /// Reads one item group as User with no options.
        /// </summary>
        static DataTable Rows(string itemGroup, string items, string criteria)
            => Read(new KSWebAPI_Parameters { ItemGroup = itemGroup, Items = items, JsonSearchCriteria = criteria }, User);

        /// <summary>
        /// Runs the seed statements one after another in the order given.
        /// </summary>
        static void Sql(params string[] statements)
        {
            foreach (string statement in statements)
                TestData.Execute(statement);
        }

        /// <summary>
        /// Four permissions name deputy 601. The case expects only two: 6101, which has no end, and
        /// 6102, a workplace permission ending in 2099. 6103 is marked used (Uziti 'a') and 6104
        /// ended on 1 Jan 2021, and neither is listed. Only 6101 matches the ZastupZapnuti row for
        /// 602 and 601, and only it is active.
        /// </summary>
        [Fact]
        public void PovoleneZastupyListActivePermissionsWithNamesRolesAndTheActiveOne()
        {
            // The PracovniPomery row puts 601 on workplace 61, the IdPmZastupce of workplace
            // permission 6102, and role 61 supplies RoleName for 6101.
            Sql("INSERT INTO PracovniPomery (OsCislo, CisloPom, IdPracmist) VALUES (601, 1, 61)",
                "INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, RoleId, CasOd) VALUES (6101, 602, 601, 1, 61, '2020-01-01 080000')",
                "INSERT INTO ZastupPovoleni (Id, IdPmZastupovany, IdPmZastupce, Indik, CasOd, CasDo) VALUES (6102, 62, 61, 3, '2020-01-01 080000', '2099-01-01 000000')",
                "INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, CasOd, Uziti) VALUES (6103, 603, 601, 1, '2020-01-01 080000', 'a')",
                "INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, CasOd, CasDo) VALUES (6104, 604, 601, 1, '2020-01-01 080000', '2021-01-01 000000')",
                "INSERT INTO KmenoveUdaje (OsCislo, Jmeno, Prijmeni) VALUES (602, 'Eva', 'Dvořáková')",
                "INSERT INTO PracovniMista (IdPracmist, CisPracmist, NazPracmist) VALUES (62, 'P62', 'Sklad')",
                "INSERT INTO role (id_role, nazev) VALUES (61, 'Vedoucí')",
                "INSERT INTO ZastupZapnuti (Zastupovany, Zastupce, Indik, CasOd) VALUES (602, 601, 2, '2020-01-01 080000')");

            // The helper returns JSON text, so it is parsed to read the fields of each permission.
            JArray zastupy = JArray.Parse(Zastupy.getPovoleneZastupy(601, User, Read));

            // The exact order 6101 then 6102 is asserted, not just which rows come back.
            Assert.Equal(new[] { 6101, 6102 }, zastupy.Select(z => (int)z["Id"]));
            Assert.Equal("Eva", (string)zastupy[0]["ZastupovanyJmeno"]);
            Assert.Equal("Dvořáková", (string)zastupy[0]["ZastupovanyPrijmeni"]);
            Assert.Equal("Vedoucí", (string)zastupy[0]["RoleName"]);
            Assert.True((bool)zastupy[0]["Aktivni"]);
            // The stored text '2020-01-01 080000' must come back as 8:00 on 1 Jan 2020 for this
            // cast to pass.
            Assert.Equal(new DateTime(2020, 1, 1, 8, 0, 0), (DateTime)zastupy[0]["CasOd"]);
            Assert.Equal("Sklad", (string)zastupy[1]["PmZastupovanyNazev"]);
            Assert.False((bool)zastupy[1]["Aktivni"]);
        }

        /// <summary>
        /// Deputy 611 has a personal permission for 612, an expired one, a used one, and a
        /// workplace permission for workplace 62. His own employment row puts him on workplace 611.
        /// </summary>
        [Fact]
        public void ZastupSwitchesOnOnlyForItsDeputyAndOffAgain()
        {
            Sql("INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, CasOd) VALUES (6111, 612, 611, 1, '2020-01-01 080000')",
                "INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, CasOd, CasDo) VALUES (6112, 614, 611, 1, '2020-01-01 080000', '2021-01-01 000000')",
                "INSERT INTO ZastupPovoleni (Id, Zastupovany, Zastupce, Indik, CasOd, Uziti) VALUES (6113, 614, 611, 1, '2020-01-01 080000', 'a')",
                "INSERT INTO ZastupPovoleni (Id, IdPmZastupovany, IdPmZastupce, Indik, CasOd) VALUES (6114, 62, 611, 3, '2020-01-01 080000')",
                "INSERT INTO PracovniPomery (OsCislo, CisloPom, IdPracmist) VALUES (611, 1, 611)",
                "INSERT INTO KmenoveUdaje (OsCislo, Jmeno, Prijmeni) VALUES (612, 'Jan', 'Novák')");

            // 613 is not the Zastupce of 6111, so he cannot switch it on and gets null.
            Assert.Null(Zastupy.zapnoutZastup(613, User, "6111", Read, Write));
            // An expired or used permission of his is not switched on.
            Assert.Null(Zastupy.zapnoutZastup(611, User, "6112", Read, Write));
            Assert.Null(Zastupy.zapnoutZastup(611, User, "6113", Read, Write));
            // A successful switch-on returns a response whose Data is an empty string.
            Assert.Equal("", Zastupy.zapnoutZastup(611, User, "6111", Read, Write).Data);

            // Exactly one active deputy is expected after the switch-on: 612, named from
            // KmenoveUdaje. Ui_permissions is asserted empty even though the permission function
            // returns "perm".
            JObject aktivni = (JObject)JArray.Parse(Zastupy.GetAktivniZastup(611, User, Read, () => "perm")).Single();
            Assert.Equal(612m, (decimal)aktivni["Zastupovany"]);
            Assert.Equal("Jan", (string)aktivni["ZastupovanyJmeno"]);
            Assert.Equal("", (string)aktivni["Ui_permissions"]);

            // Switching off returns the row that was active. Afterwards there is no active deputy,
            // and a second switch-off returns null.
            KSWebAPI_Response vypnuto = Zastupy.vypnoutZastup(611, User, Read, Write);
            Assert.Equal(612m, (decimal)JArray.Parse(vypnuto.Data).Single()["Zastupovany"]);
            Assert.Null(Zastupy.GetAktivniZastup(611, User, Read, () => "perm"));
            Assert.Null(Zastupy.vypnoutZastup(611, User, Read, Write));

            // A permission for his workplace switches on the represented workplace.
            Assert.Equal("", Zastupy.zapnoutZastup(611, User, "6114", Read, Write).Data);
            // Convert.ToInt32 accepts whatever numeric type the IdPmZastupovany column holds. The
            // active row names workplace 62.
            Assert.Equal(62, Convert.ToInt32(Zastupy.GetAktivniZastupDataTable(611, User, Read).Rows.Cast<DataRow>().Single()["IdPmZastupovany"]));
            // Switching off here leaves no active deputy behind for 611.
            Assert.NotNull(Zastupy.vypnoutZastup(611, User, Read, Write));
        }

        /// <summary>
        /// Survey 6301 has a mandatory radio question 6311 with two options and an optional text
        /// question 6312. Survey 6302 ended on 31 Dec 2020. Both are assigned, unfilled, to
        /// employee 630.
        /// </summary>
        [Fact]
        public void AnketaOdpovediAreStoredWhenValidAndRefusedByTheSurveyRules()
        {
            Sql("INSERT INTO Ankety (Id, Nazev, DatumOd, Anonymni) VALUES (6301, 'Spokojenost', '2020-01-01', 'n')",
                "INSERT INTO Ankety (Id, Nazev, DatumOd, DatumDo, Anonymni) VALUES (6302, 'Stará', '2020-01-01', '2020-12-31', 'n')",
                "INSERT INTO AnketyOtazky (Id, IdAnkety, Nazev, Povinne) VALUES (6311, 6301, 'Hodnocení', 'a'), (6312, 6301, 'Poznámka', 'n')",
                "INSERT INTO AnketyOdpovedi (Id, IdAnkety, IdOtazky, Nazev, Typ) VALUES (6321, 6301, 6311, 'Dobře', 'radio'), (6322, 6301, 6311, 'Špatně', 'radio'), (6323, 6301, 6312, 'Text', 'text')",
                "INSERT INTO AnketyVyplneni (IdAnkety, OsCislo, Vyplneno) VALUES (6301, 630, 'n'), (6302, 630, 'n')");
            // Posts an answer body as employee 630.
            Func<string, KSWebAPI_Response> odeslat = body => Ankety.insertAnketaOdpovedi(630, User, body, Read, Write);
            // The text answer has surrounding spaces and escaped quotes. The stored value is
            // expected trimmed with the quotes kept: Výborně "ok".
            const string text = "{\"IdOtazka\": 6312, \"IdOdpoved\": 6323, \"OdpovedHodnota\": \" Výborně \\\"ok\\\" \"}";
            // Complete submission: option 6321 chosen, 6322 not chosen, and the text answer.
            string vyplnena = "{\"IdAnketa\": 6301, \"Odpovedi\": [{\"IdOtazka\": 6311, \"IdOdpoved\": 6321, \"OdpovedHodnota\": true}, {\"IdOtazka\": 6311, \"IdOdpoved\": 6322, \"OdpovedHodnota\": false}, " + text + "]}";

            // Only the optional text answer is sent, so mandatory question 6311 is unanswered and
            // the result is "400".
            Assert.Equal("400", odeslat("{\"IdAnketa\": 6301, \"Odpovedi\": [" + text + "]}").StatusCode);
            // Both radio options of 6311 are set to true, which is also refused with "400".
            Assert.Equal("400", odeslat("{\"IdAnketa\": 6301, \"Odpovedi\": [{\"IdOtazka\": 6311, \"IdOdpoved\": 6321, \"OdpovedHodnota\": true}, {\"IdOtazka\": 6311, \"IdOdpoved\": 6322, \"OdpovedHodnota\": true}]}").StatusCode);
            // Survey 6302 ended before today, so even an empty answer list gets "409".
            Assert.Equal("409", odeslat("{\"IdAnketa\": 6302, \"Odpovedi\": []}").StatusCode);
            // A survey not assigned to the caller takes no answers.
            Assert.Equal("409", Ankety.insertAnketaOdpovedi(631, User, vyplnena, Read, Write).StatusCode);
            // None of the refused submissions may have stored anything for 630.
            Assert.Equal(0, Rows("AnketyZamestnanci", "IdOdpovedi", JsonSearchCriteriaBuilder.Get("OsCislo", "=", 630)).Rows.Count);

            KSWebAPI_Response ulozeno = odeslat(vyplnena);
            Assert.Equal("200", ulozeno.StatusCode);
            DataTable odpovedi = Rows("AnketyZamestnanci", "IdOdpovedi, Odpoved", JsonSearchCriteriaBuilder.Get("OsCislo", "=", 630));
            // Only the chosen option 6321, with an empty value, and the text answer are stored.
            // The unchosen 6322 leaves no row.
            Assert.Equal(new[] { "6321:", "6323:Výborně \"ok\"" }, odpovedi.AsEnumerable().Select(r => r["IdOdpovedi"] + ":" + r["Odpoved"]));
        }

        /// <summary>
        /// Of the three surveys for 633, 6332 ended in 2020 and 6333 is already filled ('a'), so
        /// only 6331 is offered. Anonymni 'a' reads back as true.
        /// </summary>
        [Fact]
        public void AnketyOfferUnfilledSurveysValidTodayWithQuestionsAndImage()
        {
            Sql("INSERT INTO Ankety (Id, Nazev, Text, DatumOd, Anonymni, ImgData, ImgPripona) VALUES (6331, 'Jídelna', 'Chutná vám?', '2020-01-01', 'a', 'aW1n', 'png')",
                "INSERT INTO Ankety (Id, Nazev, DatumOd, DatumDo, Anonymni) VALUES (6332, 'Stará', '2020-01-01', '2020-12-31', 'n')",
                "INSERT INTO Ankety (Id, Nazev, DatumOd, Anonymni, ImgData) VALUES (6333, 'Vyplněná', '2020-01-01', 'n', 'aW1n')",
                "INSERT INTO AnketyVyplneni (IdAnkety, OsCislo, Vyplneno) VALUES (6331, 633, 'n'), (6332, 633, 'n'), (6333, 633, 'a')",
                "INSERT INTO AnketyOtazky (Id, IdAnkety, Nazev, Povinne) VALUES (6341, 6331, 'Jak často?', 'a')",
                "INSERT INTO AnketyOdpovedi (Id, IdAnkety, IdOtazky, Nazev, Typ) VALUES (6351, 6331, 6341, 'Denně', 'radio')");

            JObject anketa = (JObject)JArray.Parse(Ankety.getAnkety(633, User, Read)).Single();
            Assert.Equal(6331, (int)anketa["Id"]);
            Assert.True((bool)anketa["Anonymni"]);

            // The detail nests each question's options under Otazky and turns Povinne 'a' into
            // true.
            JObject detail = JObject.Parse(Ankety.getAnketaDetail(633, User, "6331", Read));
            Assert.Equal("Denně", (string)detail["Otazky"].Single()["Odpovedi"].Single()["Nazev"]);
            Assert.True((bool)detail["Otazky"][0]["Povinne"]);

            DataTable obrazek = Ankety.getAnketaImage(633, User, "6331", Read);
            // The image table holds only the two image columns, in this order.
            Assert.Equal(new[] { "ImgData", "ImgPripona" }, obrazek.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("aW1n", obrazek.Rows[0]["ImgData"]);
            // 6333 has image data but is already filled by 633, so no image is returned. 634 has
            // no assignments and gets "[]".
            Assert.Null(Ankety.getAnketaImage(633, User, "6333", Read));
            Assert.Equal("[]", Ankety.getAnkety(634, User, Read));
        }

        /// <summary>
        /// On 1 Jan 2024, employee 640 keeps employment 1 (no end date) and 3 (ends in 2030) but
        /// not 2 (ended 30 Jun 2019). Employee 641's row is not included.
        /// </summary>
        [Fact]
        public void AktPracovniPomeryKeepOpenOrLaterEndingOnesWithTheirTypeTexts()
        {
            Sql("INSERT INTO PracovniPomery (OsCislo, CisloPom, DruhPomJ, DatumUkonc) VALUES (640, 1, 'H64', NULL), (640, 2, 'D64', '2019-06-30'), (640, 3, 'D64', '2030-06-30'), (641, 1, 'H64', NULL)",
                "INSERT INTO DruhyPracPom (UzivDruh, Vyznam) VALUES ('H64', 'Hlavní pracovní poměr'), ('D64', 'Dohoda o pracovní činnosti')");

            DataTable pomery = Misc.getAktPracovniPomery(640, User, new DateTime(2024, 1, 1), Read);

            // CisloDruhNazev is built as number, "/ ", type code, " - " and the DruhyPracPom
            // meaning, for example "1/ H64 - Hlavní pracovní poměr".
            Assert.Equal(new[] { "1/ H64 - Hlavní pracovní poměr", "3/ D64 - Dohoda o pracovní činnosti" },
                pomery.AsEnumerable().Select(r => r.Field<string>("CisloDruhNazev")));
            Assert.Equal("Hlavní pracovní poměr", pomery.Rows[0]["DruhPomText"]);
        }

        /// <summary>
        /// Of the notices for 650, 6502 is unpublished (Publikovat 0) and 6503 ended on 1 Feb 2020,
        /// so only 6501 is listed, with its Precteno and Zobrazeno flags.
        /// </summary>
        [Fact]
        public void VyveskyListPublishedCurrentNoticesForTheirReaderOnly()
        {
            Sql("INSERT INTO Vyveska (Id, Nadpis, Text, Tlacitko, DatumOd, Publikovat, DataDok, PriponaDok, DataImg, PriponaImg) VALUES (6501, 'Porada', 'V pondělí', 'OK', '2020-01-01', 1, 'ZG9r', 'pdf', 'aW1n', 'png')",
                "INSERT INTO Vyveska (Id, Nadpis, DatumOd, Publikovat) VALUES (6502, 'Koncept', '2020-01-01', 0)",
                "INSERT INTO Vyveska (Id, Nadpis, DatumOd, DatumDo, Publikovat) VALUES (6503, 'Stará', '2020-01-01', '2020-02-01', 1)",
                "INSERT INTO VyveskaZamestnanci (IdVyveska, OsCislo, Precteno, Zobrazeno) VALUES (6501, 650, 'n', 'a'), (6502, 650, 'n', 'n'), (6503, 650, 'n', 'n')");

            JObject vyveska = (JObject)JArray.Parse(Vyvesky.getVyveskyList(650, User, Read)).Single();
            Assert.Equal(6501, (int)vyveska["Id"]);
            Assert.Equal("Porada", (string)vyveska["Nadpis"]);
            Assert.Equal("n", (string)vyveska["Precteno"]);
            Assert.Equal("a", (string)vyveska["Zobrazeno"]);
            // 651 has no VyveskaZamestnanci rows, so his list is "[]", his detail is empty and his
            // document request gets null.
            Assert.Equal("[]", Vyvesky.getVyveskyList(651, User, Read));

            Assert.Equal("OK", (string)JArray.Parse(Vyvesky.getVyveskaDetail(650, User, "6501", Read)).Single()["Tlacitko"]);
            Assert.Empty(JArray.Parse(Vyvesky.getVyveskaDetail(651, User, "6501", Read)));
            Assert.Equal("ZG9r", Vyvesky.getVyveskaDokument(650, User, "6501", Read).Rows[0]["DataDok"]);
            Assert.Equal("png", Vyvesky.getVyveskaImage(650, User, "6501", Read).Rows[0]["PriponaImg"]);
            Assert.Null(Vyvesky.getVyveskaDokument(651, User, "6501", Read));
            // Unpublished 6502 gives no image even for its assigned reader 650.
            Assert.Null(Vyvesky.getVyveskaImage(650, User, "6502", Read));
        }

        /// <summary>
        /// Shared INSERT prefix; each case appends its own value tuples.
        /// </summary>
        const string Pozadavek = "INSERT INTO SeznamPozadavku (IdPoz, OsCislo, Schvalovatel, Typ, SysStav, Storno, DatumPodani, PlatnostDo) VALUES ";

        /// <summary>
        /// Range 1 to 31 Mar 2024. 6602, filed at 23:30 on the 31st, is included, while 6605 (1 Apr
        /// 00:00) and 6606 (29 Feb 23:59) are not, so the upper bound covers the whole last day.
        /// </summary>
        [Fact]
        public void PozadavkyListsCoverTheWholeDateRangeNewestFirst()
        {
            Sql(Pozadavek + "(6601, 660, 661, 'dovol', 'n', 0, '2024-03-01 08:00:00', NULL), (6602, 660, 661, 'absence', 's', 0, '2024-03-31 23:30:00', NULL)",
                Pozadavek + "(6603, 660, 661, 'dovol', 'n', 1, '2024-03-15 09:00:00', NULL), (6604, 660, 661, 'dovol', 'v', 0, '2024-03-10 09:00:00', NULL)",
                Pozadavek + "(6605, 660, 661, 'dovol', 'n', 0, '2024-04-01 00:00:00', NULL), (6606, 660, 661, 'dovol', 'n', 0, '2024-02-29 23:59:00', NULL)",
                Pozadavek + "(6607, 661, 661, 'zmuctu', 'v', 0, '2024-03-05 10:00:00', NULL)");
            DateTime od = new DateTime(2024, 3, 1), @do = new DateTime(2024, 3, 31);
            Func<string, IEnumerable<int>> ids = json => JArray.Parse(json).Select(p => (int)p["IdPoz"]);

            // Newest first by DatumPodani: 31st, 15th, 10th, 1st. The cancelled 6603 still appears
            // among 660's own requests.
            Assert.Equal(new[] { 6602, 6603, 6604, 6601 }, ids(Pozadavky.GetMyPozadavky(660, od, @do, User, Read)));
            // For approver 661, 6603 (Storno 1) and 6604 (state 'v') drop out, leaving 6602 and
            // 6601.
            Assert.Equal(new[] { 6602, 6601 }, ids(Pozadavky.GetPozadavkyKReseni(661, od, @do, User, Read)));
            // Only 6604 comes back. 661's own 6607 is not among the others' requests.
            Assert.Equal(new[] { 6604 }, ids(Pozadavky.GetPozadavkyOstatnich(661, od, @do, User, Read)));

            var statistika = JArray.Parse(Pozadavky.getPozadavkyStatistika(661, od, @do, User, Read))
                .Select(s => s["Skupina"] + "/" + s["Typ"] + "/" + s["SysStav"] + "=" + s["Pocet"]);
            // Groups are expected in the order moje, kreseni, ostatni, and each line counts one
            // type and state. 6607 is 661's only own request.
            Assert.Equal(new[] { "moje/zmuctu/v=1", "kreseni/absence/s=1", "kreseni/dovol/n=1", "ostatni/dovol/v=1" }, statistika);
        }

        /// <summary>
        /// 6622 has PlatnostDo 2020-01-01, already past. 6621 has no expiry.
        /// </summary>
        [Fact]
        public void PozadavekDetailsTypeExpiryAndOpenRequestOfAType()
        {
            Sql(Pozadavek + "(6621, 662, 663, 'dovol', 'n', 0, '2024-03-01', NULL), (6622, 662, 663, 'zmosudaju', 's', 0, '2024-03-02', '2020-01-01')",
                Pozadavek + "(6623, 662, 663, 'zmuctu', 'n', 1, '2024-03-03', NULL), (6624, 662, 663, 'zmuctu', 'v', 0, '2024-03-04', NULL)",
                "INSERT INTO PozadavkyZmenaOsobnichUdaju (IdPoz, OsCislo, Prijmeni) VALUES (6622, 662, 'Nová')",
                "INSERT INTO WorkflowProcess (IdPoz, Stav, Duvod) VALUES (6622, 'z', 'Sňatek')");

            Assert.Equal("dovol", Pozadavky.GetTypPozadavku(662, User, 6621, Read));
            // Unknown request 6629 gives an empty type, not an exception.
            Assert.Equal("", Pozadavky.GetTypPozadavku(662, User, 6629, Read));
            Assert.False(Pozadavky.pozadavekExpiroval(662, User, 6621, Read));
            Assert.True(Pozadavky.pozadavekExpiroval(663, User, 6622, Read));
            // 664 is neither the owner nor the approver of 6622, and the helper returns null
            // instead of true or false.
            Assert.Null(Pozadavky.pozadavekExpiroval(664, User, 6622, Read));

            // 6622 of type zmosudaju is in state 's'. Both zmuctu requests are excluded: 6623 is
            // cancelled and 6624 is in state 'v'.
            Assert.True(Pozadavky.AktivniPozadavekOfTypeExist("662", "zmosudaju", User, Read));
            Assert.False(Pozadavky.AktivniPozadavekOfTypeExist("662", "zmuctu", User, Read));

            // The detail combines PozadavkyZmenaOsobnichUdaju (Prijmeni) with the WorkflowProcess
            // reason, returned as DuvodZmeny.
            JObject detail = (JObject)JArray.Parse(Pozadavky.getPozadevekZmosudajuDetail(6622, 662, User, Read)).Single();
            Assert.Equal("Nová", (string)detail["Prijmeni"]);
            Assert.Equal("Sňatek", (string)detail["DuvodZmeny"]);
            // 6621 is a dovol request, so there is no change-of-details detail and the helper
            // returns an empty string.
            Assert.Equal("", Pozadavky.getPozadevekZmosudajuDetail(6621, 662, User, Read));
        }

        [Fact]
        public void BuiltCriteriaSelectTheirRowsThroughKSData()
        {
            Sql("INSERT INTO Kontakty (OsCislo, Specifikace, Hodnota) VALUES (670, 'email', 'a@b.cz'), (671, 'tel', '123'), (672, 'email', NULL), (673, 'tel', 'O''Brien \"q\"'), (674, 'fax', 'z'), (675, 'fax', NULL)");
            Func<string, IEnumerable<int>> vyber = criteria => Rows("Kontakty", "OsCislo", criteria).AsEnumerable().Select(r => Convert.ToInt32(r["OsCislo"]));

            // The list overload selects rows whose OsCislo is one of the values.
            Assert.Equal(new[] { 670, 672, 674 }, vyber(JsonSearchCriteriaBuilder.Get(new List<decimal> { 670m, 672m, 674m }, "OsCislo")));
            // AND of OsCislo > 670, OsCislo <= 674, and (Hodnota null OR Specifikace not 'tel').
            // Of 671 to 674, 671 and 673 are tel rows with a value, leaving 672 and 674.
            Assert.Equal(new[] { 672, 674 }, vyber(JsonSearchCriteriaBuilder.Get(new List<string>
            {
                JsonSearchCriteriaBuilder.Get("OsCislo", ">", 670),
                JsonSearchCriteriaBuilder.Get("OsCislo", "<=", 674),
                JsonSearchCriteriaBuilder.Join(new List<string> { JsonSearchCriteriaBuilder.Get("Hodnota", "=", null), JsonSearchCriteriaBuilder.Get("Specifikace", "<>", "tel") }, "OR")
            })));
            // The operator words "Or", "AND" and "And" are accepted in any letter case, and the
            // empty "[]" part adds no condition. The first part ORs >= 670, 671, 675 and reduces
            // to >= 670; the second ANDs < 672 and < 674 and reduces to < 672, leaving 670 and
            // 671.
            Assert.Equal(new[] { 670, 671 }, vyber(JsonSearchCriteriaBuilder.Join(new List<string>
            {
                JsonSearchCriteriaBuilder.Get(new List<int> { 670, 671, 675 }, "OsCislo", ">=", "Or"),
                "[]",
                JsonSearchCriteriaBuilder.Get(new List<int> { 672, 674 }, "OsCislo", "<", "AND")
            }, "And")));
            // A value holding both an apostrophe and double quotes must match row 673 exactly.
            Assert.Equal(new[] { 673 }, vyber(JsonSearchCriteriaBuilder.Get("Hodnota", "=", "O'Brien \"q\"")));
        }

        /// <summary>
        /// Even with a freshly created token, the read ends in IsError with the message listing the
        /// extensions, none of which is activated.
        /// </summary>
        [Fact]
        public void RequestDataReadsThroughTheLicenceCheckedPipeline()
        {
            string token = new TokenManager().Create("rduser", null, "", "rduser");
            JObject reply = JObject.Parse(new RequestData { Token = token, ItemGroup = "Kontakty", Items = "OsCislo" }.Process());
            Assert.True((bool)reply["IsError"]);
            Assert.Equal("Požadovaná metoda není k dispozici. Není aktivováno některé z rozšíření: 'KS webAPI Free', 'KS webAPI Reader', 'KS webAPI Writer', 'Mobilní aplikace', 'Konektor'.", (string)reply["ErrorMessage"]);

            // A token that cannot be validated gets the message invalid_token with ErrorCode 501
            // instead of IsError.
            JObject expired = JObject.Parse(new RequestData { Token = "x.y.z", ItemGroup = "Kontakty", Items = "OsCislo" }.Process());
            Assert.Equal("invalid_token", (string)expired["Message"]);
            Assert.Equal(501, (int)expired["ErrorCode"]);
        }

        /// <summary>
        /// Employee 680 has only employment 2 in prac_pomery, so the March 2024 row for employment
        /// 1 in Dochazka2024 is not used.
        /// </summary>
        [Fact]
        public void DochazkaGivesTheMonthDayPassesAndTerminalButtonsOfTheValidEmployment()
        {
            Sql("INSERT INTO prac_pomery (os_cislo, cislo_pom, datum_nastupu) VALUES (680, 2, '2020-01-01')",
                "INSERT INTO Dochazka2024 (OsCislo, CisloPom, Obdobi, Data) VALUES (680, 2, '2024-03-01', '{\"Data\": [{\"Den\": \"2024-03-04T00:00:00\", \"Pruchody\": [{\"Kod\": 681, \"KodNazev\": \"Příchod\", \"Cas\": \"2024-03-04T07:55:00\"}, {\"Kod\": 683, \"KodNazev\": \"Odchod\", \"Cas\": \"2024-03-04T16:05:00\"}]}]}')",
                "INSERT INTO Dochazka2024 (OsCislo, CisloPom, Obdobi, Data) VALUES (680, 1, '2024-03-01', '{\"Data\": []}')",
                "INSERT INTO cis_dch_kody (kod, nazev, zkratka, barva_back, terminal, poradi) VALUES (681, 'Služební cesta', 'SC', 'ff0000', 'a', 1), (682, 'Lékař', 'L', NULL, 'a', 2), (683, 'Odchod', 'O', NULL, 'a', 3)",
                "INSERT INTO dch_kody_pom (os_cislo, cislo_pom, kod) VALUES (680, 2, 681), (680, 2, 683)");

            // Any day of March returns the whole March row of Dochazka2024 plus the terminal
            // codes.
            JObject mesic = JObject.Parse(Dochazka.mesicniData(User, Read, new DateTime(2024, 3, 17), 680));
            Assert.Equal(new DateTime(2024, 3, 4), (DateTime)mesic["DochazkaData"]["Data"].Single()["Den"]);
            JToken[] tlacitka = mesic["TerminalKody"].ToArray();
            // Only codes 681 and 683 are assigned to employment 2 in dch_kody_pom, so 682 gets no
            // button.
            Assert.Equal(new[] { 681, 683 }, tlacitka.Select(t => (int)t["Kod"]));
            // The space in the name becomes a line break, and barva_back 'ff0000' gets a leading
            // '#'.
            Assert.Equal("Služební\ncesta", (string)tlacitka[0]["Nazev"]);
            Assert.Equal("#ff0000", (string)tlacitka[0]["BackgroundColor"]);
            Assert.Single(Dochazka.GetTerminalButtons(Read, 680, 2, 1));

            // For 4 March, at any time of day, the passes of that day come back in stored order.
            JArray pruchody = JArray.Parse(Dochazka.denniData(User, Read, new DateTime(2024, 3, 4, 12, 0, 0), 680));
            Assert.Equal(new[] { "Příchod", "Odchod" }, pruchody.Select(p => (string)p["KodNazev"]));

            // With no employment for 689, a plain Exception naming the personal number is thrown.
            Exception chyba = Assert.Throws<Exception>(() => Dochazka.mesicniData(User, Read, new DateTime(2024, 3, 17), 689));
            Assert.Equal("Pro os. číslo 689 se nepodařilo zjistit číslo poměru", chyba.Message);
        }

        [Fact]
        public void DruhyDopravyComeFromTheirCodeList()
        {
            Sql("INSERT INTO SluzCestyCiselnikDruhDopravy (Kod, Nazev, VyberVozu, KmPov) VALUES ('S69', 'Služební vůz', 'a', 'n')");
            // Single with a predicate picks S69 even if the code list holds other rows.
            JToken druh = JArray.Parse(WCFLib.KSWebAPI.MobileApp.Sluzebky.getDruhyDopravy(690, User, Read)).Single(d => (string)d["Kod"] == "S69");
            Assert.Equal("Služební vůz", (string)druh["Nazev"]);
            Assert.Equal("a", (string)druh["VyberVozu"]);
        }
    }
}
