using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BDOService.Tests
{
    [Collection("bdo")]
    public class KeoTests
    {
        private readonly BdoFixture fx;

        public KeoTests(BdoFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>Drops a .json request, as from the site eup-1, and handles it as the timer does.</summary>
        private string Process(object request, string eupId = "eup-1", string culture = "pl-PL")
        {
            // The anonymous request object becomes a JObject, so credentials and the site can be
            // added under the exact key names the service reads.
            var json = JObject.FromObject(request);
            json["ClientId"] = "klient-testowy";
            json["ClientSecret"] = "sekret-testowy";
            json["MiejsceDzialalnosci"] = new JObject { ["EupId"] = eupId };
            return Process(json.ToString(), culture);
        }

        /// <summary>
        /// Takes raw text so that a malformed body, which no object could serialize to, can still
        /// be sent.
        /// </summary>
        private string Process(string text, string culture = "pl-PL")
        {
            // A fresh GUID name keeps the files of different tests from colliding in the shared
            // folder.
            string path = Path.Combine(fx.Folder, Guid.NewGuid().ToString("N") + ".json");
            // Written in code page 1250, the same encoding in which the answers are read back.
            File.WriteAllText(path, text, Encoding.GetEncoding(1250));
            fx.Service.ProcessFileJson(path, culture);
            // Checks that the service renamed the request to .readed once it had handled it,
            // whether it answered or failed.
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(Path.ChangeExtension(path, ".readed")));
            return path;
        }

        /// <summary>The .jsonresp answer as its key and value pairs.</summary>
        private static List<KeyValuePair<string, string>> Resp(string path)
        {
            // A .jsonerror file fails the test here, so any test that reads pairs also proves the
            // request did not fail.
            Assert.False(File.Exists(Path.ChangeExtension(path, "jsonerror")), "unexpected .jsonerror");
            var lines = File.ReadAllLines(Path.ChangeExtension(path, "jsonresp"), Encoding.GetEncoding(1250));
            // Lines alternate key then value. Integer division drops an unpaired last line: 5
            // lines give 2 pairs and ignore the fifth.
            return Enumerable.Range(0, lines.Length / 2).Select(i => new KeyValuePair<string, string>(lines[2 * i], lines[2 * i + 1])).ToList();
        }

        /// <summary>
        /// Keeps every value for the key, in file order and with duplicates, which is how the tests
        /// see one value per card or entry.
        /// </summary>
        private static string[] Values(List<KeyValuePair<string, string>> resp, string key) => resp.Where(p => p.Key == key).Select(p => p.Value).ToArray();

        private static string JsonError(string path)
        {
            // The reverse check: a request that should fail must not also have left an answer.
            Assert.False(File.Exists(Path.ChangeExtension(path, "jsonresp")), "unexpected .jsonresp");
            return File.ReadAllText(Path.ChangeExtension(path, "jsonerror"), Encoding.GetEncoding(1250));
        }

        /// <summary>Reads a card straight from the stand-in.</summary>
        private JObject Card(string keoId)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Gets its own token with the same credentials that Process puts in the request,
                // so it does not depend on the service's token cache.
                string token = (string)JObject.Parse(web.UploadString(fx.Url + "WasteRegister/v1/Auth/generateEupAccessToken",
                    "{\"eupId\":\"eup-1\",\"client_id\":\"klient-testowy\",\"client_secret\":\"sekret-testowy\"}"))["accessToken"];
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                return JObject.Parse(web.DownloadString(fx.Url + "WasteRegister/WasteRecordCard/v1/Keo/card?KeoId=" + keoId));
            }
        }

        [Theory]
        [InlineData("pl-PL")]
        [InlineData("en-US")]
        public void NewKeo_CreatesCards_WithTheMassReadInAnyCulture(string culture)
        {
            // The token cache is written in the culture that reads it, so the run starts and ends without it.
            string cache = Path.Combine(fx.ExeDir, "eup-1.actoken");
            // File.Delete does nothing when the file is missing, so this is safe on the first run.
            File.Delete(cache);
            // "2.5" uses a dot and "1,25" a comma, and each culture gets both, so the service must
            // read either separator whatever the thread culture.
            var resp = Resp(Process(new { NewKeo = new[] { new { TmpId = "t1", IdKodOdpadu = 3, WytwarzanieOdpadow = true, MasaOdpadow = "2.5" }, new { TmpId = "t2", IdKodOdpadu = 4, WytwarzanieOdpadow = false, MasaOdpadow = "1,25" } } }, culture: culture));
            File.Delete(cache);

            Assert.Equal(new[] { "t1", "t2" }, Values(resp, "TmpId"));
            Assert.All(Values(resp, "CardNumber"), n => Assert.EndsWith("/KEO", n));
            var card = Card(Values(resp, "KeoId")[0]);
            Assert.Equal(2.5, (double)card["wasteMass"]);
            Assert.Equal(1.25, (double)Card(Values(resp, "KeoId")[1])["wasteMass"]);
        }

        [Fact]
        public void GetEupList_GivesTheAccountsSites()
        {
            var resp = Resp(Process(new { Action = "getEupList" }));
            Assert.Equal(new[] { "eup-1", "eup-2" }, Values(resp, "eupId"));
            // Zip pairs each site's company with its active flag, so both sites are checked as
            // "c-1/True".
            Assert.Equal(new[] { "c-1/True", "c-1/True" }, Values(resp, "companyId").Zip(Values(resp, "isActive"), (c, a) => c + "/" + a));
        }

        [Fact]
        public void GetEupListByCompanyId_GivesTheCompanysSites()
        {
            Assert.Equal(new[] { "eup-4", "eup-5" }, Values(Resp(Process(new { Action = "GETEUPLISTBYCOMPANYID", EupId = "eup-1", SearchTxt = "c-3" })), "eupId"));
        }

        [Fact]
        public void WasteCodeList_GivesTheCodes()
        {
            Assert.Contains("15 01 01", Values(Resp(Process(new { Action = "WASTECODELIST" })), "code"));
        }

        [Fact]
        public void SearchCompany_ExactNipOrEveryHit_AndNothingFoundIsAnError()
        {
            Assert.Equal(new[] { "c-2" }, Values(Resp(Process(new { Action = "SEARCHCOMPANY", EupId = "eup-1", SearchTxt = "2222222222" })), "companyId"));
            Assert.Equal(new[] { "c-2", "c-4" }, Values(Resp(Process(new { Action = "SEARCHCOMPANYALL", EupId = "eup-1", SearchTxt = "Transport" })), "companyId"));
            // A shortened NIP that matches no company exactly must give an error message rather
            // than an empty answer.
            Assert.Equal("Brak wyników", JsonError(Process(new { Action = "SEARCHCOMPANY", EupId = "eup-1", SearchTxt = "2222222" })));
        }

        [Fact]
        public void MalformedRequestOrUnknownAction_IsAnsweredWithAnError()
        {
            Assert.NotEmpty(JsonError(Process("{\"ClientId\": ")));
            Assert.Equal("Nierozpoznana akcja GETLIST", JsonError(Process(new { Action = "GETLIST" })));
        }

        [Fact]
        public void DeleteKeo_DeletesEveryKindOfEntryThenChecksThenDeletesTheCard()
        {
            // Only the log written after this point is searched, so requests from earlier tests
            // cannot satisfy the order check.
            int start = fx.Log.Length;
            var resp = Resp(Process(new { DeleteKeo = new[] { "keo-1" } }));

            Assert.Equal(new[] { "keo-1", "True", "" }, new[] { Values(resp, "KeoId")[0], Values(resp, "Status")[0], Values(resp, "Msg")[0] });
            string log = fx.Log.Substring(start);
            var steps = new[] { "KeoForwarded/search", "KeoGenerated/delete", "KeoExcavated/delete", "KeoCollected/delete", "KeoTreated/delete", "KeoForwarded/delete", "Keo/card?KeoId=keo-1", "Keo/delete" }
                .Select(step => log.IndexOf(step)).ToArray();
            // IndexOf returns -1 for a missing step, so this checks that every step was served at
            // least once.
            Assert.All(steps, i => Assert.True(i > 0));
            // The positions must already be in ascending order, so each step must first appear
            // after the one before it: all entry kinds are deleted before the card is read and
            // then deleted.
            Assert.Equal(steps.OrderBy(i => i), steps);
        }

        [Fact]
        public void DeleteKeo_PagesThroughEntriesPastOnePage()
        {
            var resp = Resp(Process(new { DeleteKeo = new[] { "keo-2" } }));
            Assert.Equal("True", Values(resp, "Status")[0]);
        }

        [Fact]
        public void DeleteKeo_CardThatCantBeDeleted_IsReportedWithItsMessage_AndAFailureIsAnError()
        {
            var resp = Resp(Process(new { DeleteKeo = new[] { "keo-3" } }));
            Assert.Equal("False", Values(resp, "Status")[0]);
            Assert.StartsWith("Nie udało się skasować wpisu id keo-3-KeoForwarded-1", Values(resp, "Msg")[0]);

            Assert.Equal("Nie udało się pobrać tokena autoryzacyjnego", JsonError(Process(new { DeleteKeo = new[] { "keo-3" } }, "eup-3")));
        }

        [Fact]
        public void EditKeo_UpdatesTheCard()
        {
            var resp = Resp(Process(new { EditKeo = new[] { new { KeoId = "keo-4", TmpId = "e1", IdKodOdpadu = 4, MasaOdpadow = "3" } } }));
            Assert.Equal(new[] { "keo-4", "e1", "True" }, new[] { Values(resp, "KeoId")[0], Values(resp, "TmpId")[0], Values(resp, "Status")[0] });
            Assert.Equal(4, (int)Card("keo-4")["wasteCodeId"]);
        }

        [Fact]
        public void KeoVerify_FindsTheCardByYearCodeAndNumber()
        {
            var resp = Resp(Process(new { KeoVerify = new[] { new { Rok = 2025, KodOdpadu = "15 01 01", KeoNumer = "3/2025/KEO" } } }));
            Assert.Equal("keo-3", Values(resp, "Keo.Id")[0]);
        }

        [Fact]
        public void AddEntryPrzyjete_CreatesWithoutIdAndUpdatesWithId_AndDeleteRemovesIt()
        {
            // Both Ids are blank, one empty and one a space, so both entries are created. The
            // CollectionWay follows from whether KpoId is empty.
            var resp = Resp(Process(new { AddEntryPrzyjete = new[] {
                new { Id = "", KeoId = "keo-4", KpoId = "", PrzyjetaMasa = "1.5", DataPrzyjecia = "2026-12-01" },
                new { Id = " ", KeoId = "keo-4", KpoId = "kpo-9", PrzyjetaMasa = "2", DataPrzyjecia = "2026-12-02" } } }));
            Assert.Equal(new[] { "True", "True" }, Values(resp, "Status"));
            Assert.Equal(new[] { "NOT_OBLIGATED_WASTE_HOLDER", "BASED_ON_KPO_CARD" }, Values(resp, "CollectionWay"));
            string id = Values(resp, "KeoCollectedId")[0];

            resp = Resp(Process(new { AddEntryPrzyjete = new[] {
                new { Id = id, KeoId = "keo-4", KpoId = "", PrzyjetaMasa = "4", DataPrzyjecia = "2026-12-03" },
                new { Id = "brak", KeoId = "keo-4", KpoId = "", PrzyjetaMasa = "4", DataPrzyjecia = "2026-12-03" } } }));
            Assert.Equal(new[] { "True", "False" }, Values(resp, "Status"));
            Assert.Contains("Nie znaleziono wpisu brak", Values(resp, "Msg")[1]);

            // The same id is given twice: the first delete removes the entry, so the second finds
            // nothing and fails.
            resp = Resp(Process(new { DeleteKeoEntryPrzyjete = new[] { id, id } }));
            Assert.Equal(new[] { "True", "False" }, Values(resp, "Status"));
        }
    }
}
