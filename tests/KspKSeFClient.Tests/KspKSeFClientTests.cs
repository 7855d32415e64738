/*
 * Runs the built KspKSeFClient as users do, passing a password and a request XML. Each test has
 * its own KsefFixture, so server settings such as package caps, token lifetimes or processing
 * delays apply to that test only. Request builds a Body with the user's key and certificate paths
 * and one Firma element per company. The tool writes one answer per company into the shared log
 * folder as action_nrf.xml, which Answer loads. The server URL and the wait settings reach the
 * tool through environment variables, with ClientSettings__ in front of setting names.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using KsefClient20.Tests;
using Xunit;

namespace KspKSeFClient.Tests
{
    /// <summary>
    /// Runs the built KspKSeFClient as users do, against a KSeF stand-in of each test's own.
    /// </summary>
    public class KspKSeFClientTests
    {
        /// <summary>A company's Firma element; extra holds its optional elements.</summary>
        private static XElement Firma(KsefFixture fx, string nip, int nrf, string action, string pathXml, params XElement[] extra)
            => new XElement("Firma", new XElement("Nip", nip), new XElement("Nrf", nrf), new XElement("Akcja", action), extra,
                new XElement("path_xml", pathXml), new XElement("path_log", Path.Combine(fx.Dir, "log")));

        private static string Request(KsefFixture fx, params XElement[] companies)
        {
            string path = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".xml");
            // Klucz and Crt carry the fixture's key and certificate paths. The password is not in
            // the file but is the first argument to Run.
            new XElement("Body", new XElement("User", new XElement("Id", "1"), new XElement("Klucz", fx.Key), new XElement("Crt", fx.Cert), new XElement("Serwer", "T")), companies).Save(path);
            return path;
        }

        private static int Run(KsefFixture fx, string password, string request, params (string, string)[] settings)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = fx.Dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(fx.Root, "src/KspKSeFClient/bin/Debug/net10.0/KspKSeFClient.dll"));
            // A null password or request leaves that argument out, which the bad-argument test
            // uses.
            if (password != null) start.ArgumentList.Add(password);
            if (request != null) start.ArgumentList.Add(request);
            start.Environment["KSeFBaseUrl"] = fx.Url;
            // Polling sleeps drop to 1 second. Pairs in settings are assigned afterwards, so they
            // override these.
            start.Environment["ClientSettings__WaitForBatchStatusSleepTimeSeconds"] = "1";
            start.Environment["ClientSettings__WaitForInvoiceExportStatusSleepTimeSeconds"] = "1";
            foreach (var (name, value) in settings) start.Environment["ClientSettings__" + name] = value;
            using var process = Process.Start(start);
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// For action "Send" and Nrf 7, this loads log/Send_7.xml.
        /// </summary>
        private static XElement Answer(KsefFixture fx, string action, int nrf) => XElement.Load(Path.Combine(fx.Dir, "log", $"{action}_{nrf}.xml"));

        /// <summary>A folder of invoices from the seller to the buyer.</summary>
        private static string Invoices(KsefFixture fx, string seller, string buyer, int count)
        {
            string dir = Directory.CreateDirectory(Path.Combine(fx.Dir, Guid.NewGuid().ToString("N"))).FullName;
            // Moved out of the fixture folder, so this folder holds only fv0.xml to
            // fv{count-1}.xml.
            for (int i = 0; i < count; i++) File.Move(fx.Invoice(seller, buyer, $"FV/{i}"), Path.Combine(dir, $"fv{i}.xml"));
            return dir;
        }

        /// <summary>Sends count invoices from 1111111111 to 2222222222, and then downloads them as the buyer.</summary>
        private static XElement SendAndDownload(KsefFixture fx, int count, params (string, string)[] settings)
        {
            // Sends as 1111111111 with Nrf 1, and every Plik in the answer must have OK 200.
            Assert.Equal(0, Run(fx, KsefFixture.Password, Request(fx, Firma(fx, "1111111111", 1, "Send", Invoices(fx, "1111111111", "2222222222", count))), settings));
            Assert.All(Answer(fx, "Send", 1).Elements("Plik"), p => Assert.Equal("200", p.Element("OK").Value));
            string into = Path.Combine(fx.Dir, "pobrane");
            // Downloads as 2222222222 with Nrf 2 into "pobrane", for a range that starts and ends
            // today. The number of saved XML files must equal the number sent.
            Assert.Equal(0, Run(fx, KsefFixture.Password, Request(fx, Firma(fx, "2222222222", 2, "Download", into,
                new XElement("od_daty", DateTime.Today.ToString("yyyy-MM-dd")), new XElement("do_daty", DateTime.Today.ToString("yyyy-MM-dd")))), settings));
            Assert.Equal(count, Directory.GetFiles(into, "*.xml").Length);
            return Answer(fx, "Download", 2);
        }

        [Fact]
        public void Send_GivesOnePlikPerFile_WithKsefNumberOrError()
        {
            using var fx = new KsefFixture();
            string dir = Invoices(fx, "1111111111", "2222222222", 1);
            // An invoice whose seller is 3333333333 is placed in the same folder. It must get an
            // Err naming that NIP and no KSeF number, while fv0.xml is accepted.
            File.Move(fx.Invoice("3333333333", "2222222222", "FV/obca"), Path.Combine(dir, "obca.xml"));

            Assert.Equal(0, Run(fx, KsefFixture.Password, Request(fx, Firma(fx, "1111111111", 7, "Send", dir, new XElement("offline", "true")))));
            // Keyed by Nazwa, so a repeated file name in the answer would throw here.
            var files = Answer(fx, "Send", 7).Elements("Plik").ToDictionary(p => p.Element("Nazwa").Value);
            Assert.Equal("200", files["fv0.xml"].Element("OK").Value);
            Assert.Matches(@"^1111111111-\d{8}-[0-9A-F]{12}-[0-9A-F]{2}$", files["fv0.xml"].Element("NrKsef").Value);
            Assert.Null(files["fv0.xml"].Element("Err"));
            Assert.Contains("3333333333", files["obca.xml"].Element("Err").Value);
            Assert.Null(files["obca.xml"].Element("NrKsef"));
        }

        [Fact]
        public void Download_SavesTheInvoicesAndCountsThem()
        {
            using var fx = new KsefFixture();
            // Uwagi reports the number of invoices downloaded.
            Assert.Equal("Pobrano faktur: 2", SendAndDownload(fx, 2).Element("Uwagi").Value);
        }

        [Fact]
        public void Download_TruncatedExport_GoesOnFromLastPermanentStorageDate()
        {
            // With at most 2 invoices per export package, 5 invoices need more than one export
            // request. The server log must show over one POST to the exports endpoint.
            using var fx = new KsefFixture("--exportPackageCap 2");
            Assert.Equal("Pobrano faktur: 5", SendAndDownload(fx, 5).Element("Uwagi").Value);
            Assert.True(Regex.Matches(fx.Log, @"Request starting \S+ POST \S+/v2/invoices/exports ").Count > 1);
        }

        [Fact]
        public void Download_ExpiredAccessToken_IsRefreshed()
        {
            // The access token lives 2 seconds while an export takes 3, so the token expires
            // during the wait. A refresh request must appear in the server log.
            using var fx = new KsefFixture("--accessTokenLifetimeSeconds 2 --exportProcessingSeconds 3 --batchProcessingSeconds 0");
            Assert.Equal("Pobrano faktur: 1", SendAndDownload(fx, 1).Element("Uwagi").Value);
            Assert.Contains("/v2/auth/token/refresh", fx.Log);
        }

        [Fact]
        public void Send_BatchWaitGivesUpAfterMaxAttempts()
        {
            // The batch takes 60 seconds, but the tool may poll only twice with no sleep. The run
            // still exits 0, the Plik carries the give-up message, and the log shows exactly 2
            // session GETs.
            using var fx = new KsefFixture("--batchProcessingSeconds 60");
            Assert.Equal(0, Run(fx, KsefFixture.Password, Request(fx, Firma(fx, "1111111111", 1, "Send", Invoices(fx, "1111111111", "2222222222", 1))),
                ("WaitForBatchStatusMaxAttempts", "2"), ("WaitForBatchStatusSleepTimeSeconds", "0")));
            Assert.Contains("nie została przetworzona po 2 próbach", Answer(fx, "Send", 1).Element("Plik").Element("Err").Value);
            Assert.Equal(2, Regex.Matches(fx.Log, @"Request starting \S+ GET \S+/v2/sessions/[^/\s]+ ").Count);
        }

        [Fact]
        public void CheckPermission_ReportsWriteAndRead()
        {
            using var fx = new KsefFixture();
            // Two companies in one request, each answered under its own Nrf. The server's data
            // lets 1111111111 send and read, and 2222222222 only read.
            Assert.Equal(0, Run(fx, KsefFixture.Password, Request(fx, Firma(fx, "1111111111", 1, "CheckPermission", fx.Dir), Firma(fx, "2222222222", 2, "CheckPermission", fx.Dir))));
            Assert.Equal(new[] { "true", "true" }, new[] { Answer(fx, "CheckPermission", 1).Element("WyslijFaktury").Value, Answer(fx, "CheckPermission", 1).Element("PobierzFaktury").Value });
            Assert.Equal(new[] { "false", "true" }, new[] { Answer(fx, "CheckPermission", 2).Element("WyslijFaktury").Value, Answer(fx, "CheckPermission", 2).Element("PobierzFaktury").Value });
        }

        [Fact]
        public void BadArguments_ExitWithMinusOne_AndAWrongPasswordOrAMissingFolderIsTheCompanysError()
        {
            using var fx = new KsefFixture();
            // A process exit of -1 reads here as 255, its low byte, as on Unix. A missing request
            // argument gives it.
            Assert.Equal(255, Run(fx, KsefFixture.Password, null));
            string notARequest = Path.Combine(fx.Dir, "nie.xml");
            File.WriteAllText(notARequest, "<Inne/>");
            // A request file whose root is not Body is rejected the same way.
            Assert.Equal(255, Run(fx, KsefFixture.Password, notARequest));

            // With a wrong password the run still exits 0, and each company gets its own error.
            // The Send with a missing folder is expected to report the folder, not the
            // certificate.
            Assert.Equal(0, Run(fx, "zle-haslo", Request(fx, Firma(fx, "1111111111", 3, "Send", Path.Combine(fx.Dir, "brak")),
                Firma(fx, "1111111111", 1, "CheckPermission", fx.Dir), Firma(fx, "2222222222", 2, "Download", fx.Dir))));
            Assert.Contains("Nie można odczytać katalogu path_xml", Answer(fx, "Send", 3).Element("Uwagi").Value);
            Assert.Contains("Nie udało się wczytać certyfikatu", Answer(fx, "CheckPermission", 1).Element("Err").Value);
            Assert.Contains("Nie udało się wczytać certyfikatu", Answer(fx, "Download", 2).Element("Err").Value);
        }
    }
}
