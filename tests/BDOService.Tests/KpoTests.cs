/*
 * Tests how the BDO service handles KPO request files. Each test joins line blocks (credentials,
 * sender, card fields, an optional trailer) into a request and writes it in code page 1250 into
 * the fixture's monitored folder. It then calls ProcessFile directly and expects the input renamed
 * to .readed, with a JSON card in a .ok file or a message in a .err file beside it. All tests
 * share one BdoFixture through the "bdo" collection, so they use the same service, folder and
 * executable directory. Token caching and the timer path are reached by writing the cache file or
 * by calling OnStart and OnStop by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BDOService.Tests
{
    [Collection("bdo")]
    public class KpoTests
    {
        private readonly BdoFixture fx;

        public KpoTests(BdoFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// The two lines that open every request here.
        /// </summary>
        private static readonly string[] Credentials = { "klient-testowy", "sekret-testowy" };
        private static readonly string[] Address = { "Mazowieckie", "Warszawa", "Warszawa", "Warszawa", "Prosta", "1", "" };

        /// <summary>Lines 10 to 16 of a new KPO file: carrier, receiver, code, process, car, mass, time.</summary>
        private static string[] Card(string carrier = "2222222222", string receiver = "3333333333", string code = "15 01 01", string process = "R13", string mass = "1.5")
        {
            // Only the five parameters vary; the vehicle and the time lines are fixed. Mass is
            // text so tests can try a comma or a dot.
            return new[] { carrier, receiver, code, process, "WA 12345", mass, "2026-12-20T10:00:00" };
        }

        private static string[] Lines(params string[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Drops the request into the monitored folder and handles it as the timer does.</summary>
        private string Process(string[] lines, string path = null)
        {
            // A fresh GUID name keeps requests apart in the shared folder. Passing a path instead
            // reuses the name of a request already handled.
            path = path ?? Path.Combine(fx.Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines, Encoding.GetEncoding(1250));
            fx.Service.ProcessFile(path);
            // The input is renamed to .readed on success and on failure alike. Every test checks
            // this through Process.
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(Path.ChangeExtension(path, ".readed")));
            return path;
        }

        /// <summary>
        /// Ok throws FileNotFoundException if the request failed, because no .ok file exists then,
        /// so a failed request fails the test right here.
        /// </summary>
        private static JObject Ok(string path) => JObject.Parse(File.ReadAllText(Path.ChangeExtension(path, ".ok")));

        /// <summary>
        /// The .err text is read as UTF-8 and compared with the Polish messages in the tests below.
        /// </summary>
        private static string Err(string path) => File.ReadAllText(Path.ChangeExtension(path, ".err"), Encoding.UTF8);

        [Fact]
        public void NewKpo_SenderByAddress_PartiesByNip_CreatesCard()
        {
            // The sender is found by address, and the carrier and receiver by NIP. The ids
            // asserted below are those the fixture's service data resolve them to. The token cache
            // file is named after the sender's EUP id, and the service log must record the file
            // being read.
            var card = Ok(Process(Lines(Credentials, Address, Card())));

            Assert.Equal("eup-1", (string)card["senderEupId"]);
            Assert.Equal("c-2", (string)card["carrierCompanyId"]);
            Assert.Equal("c-3", (string)card["receiverCompanyId"]);
            Assert.Equal("eup-4", (string)card["receiverEupId"]);
            Assert.Equal(3, (int)card["wasteCodeId"]);
            Assert.Equal("2", (string)card["wasteProcessId"]);
            Assert.False(string.IsNullOrEmpty((string)card["kpoId"]));
            Assert.True(File.Exists(Path.Combine(fx.ExeDir, "eup-1.actoken")));
            Assert.Contains("odczytuje plik", File.ReadAllText(Path.Combine(fx.ExeDir, "BDOService.log")));
        }

        [Fact]
        public void NewKpo_EupIdAndClientIdForms_UseTheGivenIds()
        {
            var card = Ok(Process(Lines(Credentials, new[] { "EUPID:eup-2", "", "", "", "", "", "" },
                Card("CLIENTID:c-2", "CLIENTID:c-3;ODBIORCAEUPID:eup-5", process: ""), new[] { "informacja" })));

            Assert.Equal("eup-2", (string)card["senderEupId"]);
            Assert.Equal("c-2", (string)card["carrierCompanyId"]);
            Assert.Equal("c-3", (string)card["receiverCompanyId"]);
            Assert.Equal("eup-5", (string)card["receiverEupId"]);
            Assert.Null((string)card["wasteProcessId"]);
            Assert.Equal("informacja", (string)card["additionalInfo"]);
        }

        [Fact]
        public void UpdateAndDeleteKpo_WriteOk()
        {
            string kpoId = (string)Ok(Process(Lines(Credentials, Address, Card())))["kpoId"];

            var updated = Ok(Process(Lines(Credentials, Address, Card(code: "15 01 02"), new[] { "", "KPOUPDATE", kpoId })));
            Assert.Equal(4, (int)updated["wasteCodeId"]);
            Assert.Equal(kpoId, (string)updated["kpoId"]);

            // The delete writes .ok. Deleting the same id again then fails, because the first
            // delete removed the card.
            string deleted = Process(Lines(Credentials, Address, Card(), new[] { "", "KPODELETE", kpoId }));
            Assert.True(File.Exists(Path.ChangeExtension(deleted, ".ok")));
            // A request under the name of one already handled is handled too.
            Assert.Contains("Nie znaleziono karty KPO", Err(Process(Lines(Credentials, Address, Card(), new[] { "", "KPODELETE", kpoId }), deleted)));
        }

        [Theory]
        [InlineData("99 99 99", "2222222222", "R13", "Nieznany kod odpadu 99 99 99")]
        [InlineData("15 01 01", "9999999999", "R13", "Nie znaleziono podmiotu 9999999999")]
        [InlineData("15 01 01", "2222222222", "X1", "Nieznany proces X1")]
        public void FailedKpo_WritesErrWithMessage(string code, string carrier, string process, string message)
        {
            // Each row gives one field a value that cannot be resolved. The named arguments keep
            // the other defaults, and the carrier is passed by position.
            Assert.Contains(message, Err(Process(Lines(Credentials, Address, Card(carrier, code: code, process: process)))));
        }

        [Theory]
        [InlineData(5, "")]
        [InlineData(18, "KPOCHANGE")]
        public void UnrecognisedFile_WritesErr(int count, string marker)
        {
            var lines = Enumerable.Repeat("x", count).ToArray();
            if (count > 17) lines[17] = marker;
            Assert.Equal("Nierozpoznany plik wejściowy", Err(Process(lines)));
        }

        [Theory]
        [InlineData("1,5")]
        [InlineData("1.5")]
        public void Mass_ReadWithCommaOrDot(string mass)
        {
            // Both "1,5" and "1.5" must come out as the number 1.5 in the card.
            Assert.Equal(1.5, (double)Ok(Process(Lines(Credentials, Address, Card(mass: mass))))["wasteMass"]);
        }

        [Fact]
        public void CachedToken_IsReusedWhileFresh()
        {
            string cache = Path.Combine(fx.ExeDir, "eup-2.actoken");
            string[] request = Lines(Credentials, new[] { "EUPID:eup-2", "", "", "", "", "", "" }, Card("CLIENTID:c-2", "CLIENTID:c-3"));
            // The cache holds an expiry in pl-PL format on its first line and a token on its
            // second. With 24 hours left, the cached token is reused and the server rejects it.
            File.WriteAllLines(cache, new[] { DateTime.Now.AddHours(24).ToString(new System.Globalization.CultureInfo("pl-PL")), "nieznany-token" });
            Assert.Contains("[GetEupById][Unauthorized]", Err(Process(request)));

            // With 22 hours left the token is not reused. A new one is fetched, the request
            // succeeds and the cache is rewritten. So the freshness cut-off lies between 22 and 24
            // hours left.
            File.WriteAllLines(cache, new[] { DateTime.Now.AddHours(22).ToString(new System.Globalization.CultureInfo("pl-PL")), "nieznany-token" });
            Ok(Process(request));
            Assert.NotEqual("nieznany-token", File.ReadAllLines(cache)[1]);
        }

        [Fact]
        public void Service_TimerPicksUpRequests()
        {
            // OnStart is invoked by name. The finally block stops the service, so its timer does
            // not go on picking up files in other tests.
            fx.Service.Call("OnStart");
            try
            {
                string path = Path.Combine(fx.Folder, "timer.txt");
                File.WriteAllLines(path, Lines(Credentials, Address, Card()), Encoding.GetEncoding(1250));
                // Polls up to 150 times at 100 ms, about 15 seconds, for the .ok file the timer's
                // handling writes.
                for (int i = 0; i < 150 && !File.Exists(Path.ChangeExtension(path, ".ok")); i++) Thread.Sleep(100);
                Assert.True(File.Exists(Path.ChangeExtension(path, ".readed")));
                Assert.True(File.Exists(Path.ChangeExtension(path, ".ok")));
            }
            finally
            {
                fx.Service.Call("OnStop");
            }
        }
    }
}
