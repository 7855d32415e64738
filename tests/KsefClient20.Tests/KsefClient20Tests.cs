/*
 * Runs the built KsefClient20 command-line tool through KsefFixture against the local KsefApi
 * server. It checks exit codes, console output and result files for sending, status, QR codes,
 * connection checks, metadata, downloads and the Latarnia operations. Result lines are
 * ';'-separated Name=value pairs read with Field, and result files are in code page 1250. The
 * static constructor registers code pages so that encoding can be read. All tests share one
 * fixture and server through the "ksef" collection, so invoices sent in one test stay on the
 * server for the others. The metadata tests pick issue dates and NIPs that keep other tests'
 * invoices out of their queries.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using KSeF.Client.DI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using KsefQR = KSeF.Client.Api.Services.QrCodeService;

namespace KsefClient20.Tests
{
    [Collection("ksef")]
    public class KsefClient20Tests
    {
        private readonly KsefFixture fx;

        static KsefClient20Tests()
        {
            // On .NET Core, Encoding.GetEncoding(1250) throws unless the code-pages provider is
            // registered. Doing it in the static constructor makes it available before any test
            // reads a result file.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public KsefClient20Tests(KsefFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// A new GUID name per call, so result files of different runs never overlap.
        /// </summary>
        private string ResultFile() => Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".txt");

        /// <summary>
        /// Splits on ';' and returns what follows "name=" in the first matching part. For
        /// "A=1;ReferenceNumber=xy;", Field(text, "ReferenceNumber") gives "xy". First throws if no
        /// part matches.
        /// </summary>
        private static string Field(string text, string name) => text.Split(';').First(p => p.StartsWith(name + "=")).Substring(name.Length + 1);

        /// <summary>Sends the invoice as the seller's context and returns the result file's text.</summary>
        private string Send(string invoice, string nip = "1111111111", string offline = "0")
        {
            string result = ResultFile();
            // RunSigned adds the server URL, certificate, key, password and NIP ahead of these
            // arguments.
            var (code, output) = fx.RunSigned(nip, "-ksefOperation", "ksefSendInvoice", "-invFile", invoice, "-offlineMode", offline, "-resultFilePath", result);
            Assert.Equal(0, code);
            string text = File.ReadAllText(result, Encoding.GetEncoding(1250));
            // The reference number written to the file must also appear on the console.
            Assert.Contains(Field(text, "ReferenceNumber"), output);
            return text;
        }

        [Fact]
        public void SendInvoice_OnlineAndOffline_GiveReferenceAndKsefNumber()
        {
            // Offline mode "0" and "1" are both sent, each with its own invoice number. Both must
            // reach a KSeF number.
            foreach (var offline in new[] { "0", "1" })
            {
                string text = Send(fx.Invoice("1111111111", "2222222222", "FV/S/" + offline), offline: offline);
                // KSeF numbers are the seller's NIP, 8 digits, 12 hex digits and 2 hex digits,
                // joined by dashes.
                Assert.Matches(@"GetSessionInvoicesAsync;StatusCode=200;.*KsefNumber=1111111111-\d{8}-[0-9A-F]{12}-[0-9A-F]{2};", text);
            }
        }

        [Fact]
        public void SendInvoice_SellerNotTheContext_IsRejected_AndARefusedSessionIsInTheResult()
        {
            // The invoice names 2222222222 as seller but is sent in 1111111111's context. It is
            // expected to be refused with status 450 and no KSeF number.
            string text = Send(fx.Invoice("2222222222", "3333333333", "FV/R/1"));
            Assert.Contains("GetSessionFailedInvoices;StatusCode=450;", text);
            Assert.DoesNotContain("KsefNumber=", text);

            string result = ResultFile();
            // Signed in as 2222222222 itself, the run still exits 0. The result file then carries
            // the InvoiceWrite message instead of a KSeF number.
            Assert.Equal(0, fx.RunSigned("2222222222", "-ksefOperation", "ksefSendInvoice", "-invFile", fx.Invoice("2222222222", "3333333333", "FV/R/2"), "-resultFilePath", result).Code);
            Assert.Contains("Brak uprawnienia InvoiceWrite", File.ReadAllText(result, Encoding.GetEncoding(1250)));
        }

        [Fact]
        public void InvoiceStatus_GivesTheKsefNumber()
        {
            string sent = Send(fx.Invoice("1111111111", "2222222222", "FV/ST/1"));
            // A status query by the reference number returns the same KSeF number the send gave.
            var (code, output) = fx.RunSigned("1111111111", "-ksefOperation", "ksefInvoiceStatus", "-invoiceElementReferenceNumber", Field(sent, "ReferenceNumber"));
            Assert.Equal(0, code);
            Assert.Contains("KsefNumber=" + Field(sent, "KsefNumber"), output);

            string result = ResultFile();
            // For an unknown reference, only the result file's last line is checked, and it must
            // name that reference.
            fx.RunSigned("1111111111", "-ksefOperation", "ksefInvoiceStatus", "-invoiceElementReferenceNumber", "nieznana-sesja", "-resultFilePath", result);
            Assert.Contains("nieznana-sesja", File.ReadAllLines(result, Encoding.GetEncoding(1250)).Last());
        }

        /// <summary>
        /// The QR image is compared with one made from the expected link, so the issue date comes
        /// from P_1 and, without it, from DataWytworzeniaFa.
        /// </summary>
        [Theory]
        [InlineData("2026-12-10", "10-12-2026")]
        [InlineData(null, "11-12-2026")]
        public void GenQr_EncodesTheInvoiceLinkWithTheIssueDate(string p1, string linkDate)
        {
            // P_1 is either given or left out, while the creation time stays fixed. The expected
            // link date is in day-month-year order.
            string invoice = fx.Invoice("1111111111", "2222222222", "FV/Q/1", p1, "2026-12-11T23:30:00+02:00");
            string jpg = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".jpg");
            var (code, output) = fx.Run("-ksefOperation", "ksefGenQr", "-nip", "1111111111", "-invFile", invoice, "-invKsefNumber", "1111111111-20261210-0123456789AB-00",
                "-genQr", jpg, "-ksefQrUrl", "https://qr.example/", "-qrPixels", "200");
            Assert.Equal(0, code);
            Assert.StartsWith("QrGenerated;", output);

            // SHA-256 of the invoice file's bytes, in base64url: padding dropped, '+' and '/'
            // replaced.
            string hash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(invoice))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // 200 matches the -qrPixels passed above. The expected image is built with the same
            // library calls and re-encoded as JPEG, so any change in link, size or label breaks
            // the byte comparison.
            byte[] png = KsefQR.AddLabelToQrCode(KsefQR.GenerateQrCode($"https://qr.example/invoice/1111111111/{linkDate}/{hash}", 20, 200), "1111111111-20261210-0123456789AB-00", 14);
            var expected = new MemoryStream();
            Image.FromStream(new MemoryStream(png)).Save(expected, ImageFormat.Jpeg);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(jpg));
        }

        [Fact]
        public void GenQrOffline_GivesCertificateQrWithTwoLabels()
        {
            string jpg = Path.Combine(fx.Dir, "offline.jpg");
            // No -qrPixels is passed here. The image must be 300 wide and more than 330 high, so
            // the labels add height beyond a square.
            var (code, output) = fx.RunSigned("1111111111", "-ksefOperation", "ksefGenQrOffline", "-invFile", fx.Invoice("1111111111", "2222222222", "FV/QO/1"),
                "-invKsefNumber", "FV/QO/1", "-genQr", jpg, "-ksefQrUrl", "https://qr.example");
            Assert.Equal(0, code);
            Assert.StartsWith("QrGenerated;", output);
            using var image = Image.FromFile(jpg);
            Assert.Equal(300, image.Width);
            Assert.True(image.Height > 330);
        }

        [Fact]
        public void ConnectionCheck_OpensAndClosesASession()
        {
            // The console must show sign-in, session opening and session closing, in one run.
            var (code, output) = fx.RunSigned("1111111111", "-ksefOperation", "ksefConnectionCheck");
            Assert.Equal(0, code);
            Assert.Contains("SubmitXadesAuthRequest;", output);
            Assert.Matches("OpenOnlineSession;ReferenceNumber=.+;", output);
            Assert.Contains("CloseOnlineSessionAsync;SessionClosed;", output);
        }

        [Fact]
        public void FailedSignIn_GivesTheFailureLine()
        {
            // Signing in for 9999999999 is expected to fail with code 410. No session is opened,
            // so none is closed.
            var (code, output) = fx.RunSigned("9999999999", "-ksefOperation", "ksefConnectionCheck");
            Assert.Contains("Uwierzytelnianie nie powiodło się. Kod: 410", output);
            Assert.DoesNotContain("SessionClosed", output);
        }

        [Fact]
        public void MissingFlags_ExitWith2()
        {
            // Sending without -invFile or any sign-in flags exits with code 2 before anything is
            // sent.
            var (code, output) = fx.Run("-ksefOperation", "ksefSendInvoice", "-nip", "1111111111");
            Assert.Equal(2, code);
            Assert.Contains("Missing input parameters", output);
        }

        [Fact]
        public void GetInvoicesMetadata_AsSellerAndAsBuyer_HoldTheSentInvoices()
        {
            // One invoice is sent, with an issue date in the queried month. It is then queried as
            // seller (kind 1) and as buyer (kind 2), and each query must return that single row.
            // The gross value 123.00 comes from P_15.
            string ksefNumber = Field(Send(fx.Invoice("1111111111", "2222222222", "FV/M/1", "2026-11-05")), "KsefNumber");
            foreach (var (nip, kind) in new[] { ("1111111111", "1"), ("2222222222", "2") })
            {
                string json = Path.Combine(fx.Dir, Guid.NewGuid().ToString("N") + ".json");
                Assert.Equal(0, fx.RunSigned(nip, "-ksefOperation", "ksefGetInvoicesMetadata", "-rodzajPodmiotu", kind, "-dataOd", "01-11-2026", "-dataDo", "30-11-2026", "-invFilePath", json).Code);
                var result = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
                var row = Assert.Single(result.GetProperty("InvMetada").EnumerateArray());
                Assert.Equal(ksefNumber, row.GetProperty("NumerKSeF").GetString());
                Assert.Equal(123.00m, row.GetProperty("WartoscBrutto").GetDecimal());
            }
        }

        [Fact]
        public void GetInvoicesMetadata_ReadsPastOnePageOf100()
        {
            // Sends through KsefWrapper in process, with the same client services the tool would
            // use, instead of starting the tool 103 times.
            using var services = new ServiceCollection().AddKSeFClient(o => o.BaseUrl = fx.Url).AddCryptographyClient(KSeF.Client.Api.Services.CryptographyServiceWarmupMode.NonBlocking).BuildServiceProvider();
            var wrapper = new KsefWrapper(services.GetRequiredService<KSeF.Client.Core.Interfaces.Clients.IKSeFClient>(),
                services.GetRequiredService<KSeF.Client.Core.Interfaces.Services.ICryptographyService>(), services.GetRequiredService<KSeF.Client.Core.Interfaces.Clients.IAuthorizationClient>());
            // 103 invoices exceed one page of 100, so the query must fetch at least two pages. The
            // seller and date range used here appear in no other test of this class.
            for (int i = 0; i < 103; i++)
                Assert.Contains(wrapper.SendInvoice("3333333333", fx.Cert, fx.Key, KsefFixture.Password, 1, fx.Invoice("3333333333", "2222222222", $"FV/P/{i}", "2025-01-15"), false), l => l.Contains("KsefNumber="));

            string json = Path.Combine(fx.Dir, "pages.json");
            Assert.Equal(0, fx.RunSigned("3333333333", "-ksefOperation", "ksefGetInvoicesMetadata", "-rodzajPodmiotu", "1", "-dataOd", "01-01-2025", "-dataDo", "31-01-2025", "-invFilePath", json).Code);
            var rows = JsonDocument.Parse(File.ReadAllText(json)).RootElement.GetProperty("InvMetada").EnumerateArray().Select(r => r.GetProperty("Numer").GetString()).ToList();
            // Both counts must be 103: no row may be missing at the page boundary, and none may be
            // repeated.
            Assert.Equal(103, rows.Distinct().Count());
            Assert.Equal(103, rows.Count);
        }

        [Fact]
        public void GetInvoice_WritesTheInvoiceXml()
        {
            string invoice = fx.Invoice("1111111111", "2222222222", "FV/G/1");
            string ksefNumber = Field(Send(invoice), "KsefNumber");
            string xml = Path.Combine(fx.Dir, "download.xml");
            // Downloaded as the buyer, the invoice text must equal the file that was sent.
            Assert.Equal(0, fx.RunSigned("2222222222", "-ksefOperation", "ksefGetInvoice", "-numerKSeF", ksefNumber, "-invFilePath", xml).Code);
            Assert.Equal(File.ReadAllText(invoice), File.ReadAllText(xml));
        }

        [Fact]
        public void LatarniaStatusAndMessages_WriteTheStatusAndNotices()
        {
            string status = ResultFile(), messages = ResultFile();
            // The Latarnia operations need only the server URL, with no sign-in.
            Assert.Equal(0, fx.Run("-ksefOperation", "ksefLatarniaStatus", "-ksefUrl", fx.Url, "-resultFilePath", status).Code);
            Assert.Equal(0, fx.Run("-ksefOperation", "ksefLatarniaMessages", "-ksefUrl", fx.Url, "-resultFilePath", messages).Code);

            var lines = File.ReadAllLines(status);
            // The status file starts with the status line, spelled as the tool writes it. Its
            // remaining lines must equal the messages file line for line.
            Assert.Equal("STAATUS=AVAILABLE", lines[0]);
            Assert.Contains("Category=MAINTENANCE", lines);
            Assert.Contains("Type=FAILURE_END", lines);
            Assert.Equal(lines.Skip(1), File.ReadAllLines(messages));
        }
    }
}
