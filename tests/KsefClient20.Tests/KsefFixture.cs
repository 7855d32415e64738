/*
 * Starts the KsefApi server as a child dotnet process on a loopback port found by binding port 0,
 * and collects its console output. It waits for the server's startup line, then writes a
 * self-signed RSA certificate and an encrypted PEM key into a new temp folder. Tests make FA(3)
 * invoice files with Invoice and run the built KsefClient20 tool with Run or RunSigned; Dispose
 * kills the server. The parameterless constructor serves the shared "ksef" collection. The
 * internal one lets a test start its own server with extra settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace KsefClient20.Tests
{
    /// <summary>
    /// Starts the KSeF stand-in on a free loopback port and makes, for the run, a certificate with
    /// its password-encrypted PEM key.
    /// </summary>
    public class KsefFixture : IDisposable
    {
        /// <summary>
        /// Encrypts key.pem, and RunSigned passes it to the tool as -crtPassword.
        /// </summary>
        public const string Password = "tajne-haslo";
        /// <summary>
        /// Each fixture instance gets its own temp folder, so tests with their own fixture never
        /// see each other's files.
        /// </summary>
        public string Dir { get; } = Directory.CreateTempSubdirectory("ksef-tests-").FullName;
        public string Root { get; }
        public string Url { get; }
        public string Cert => Path.Combine(Dir, "cert.pem");
        public string Key => Path.Combine(Dir, "key.pem");
        private readonly Process server;
        private readonly StringBuilder log = new StringBuilder();

        public KsefFixture() : this("")
        {
        }

        /// <summary>standInSettings are the stand-in's settings on its command line, e.g. "--exportPackageCap 2".</summary>
        internal KsefFixture(string standInSettings)
        {
            // Binding port 0 makes the OS pick a free port. It is read and released so the server
            // can be started on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            Root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Root, "stubs"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            server = new Process { StartInfo = new ProcessStartInfo("dotnet", $"{Root}/stubs/KsefApi/bin/Debug/net10.0/KsefApi.dll --urls {Url} {standInSettings}") { RedirectStandardOutput = true } };
            // Output lines arrive on another thread, so appends and the Log getter share one lock.
            server.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            server.Start();
            server.BeginOutputReadLine();
            // Waits up to 300 × 100 ms, about 30 seconds. The loop ends either way, and the
            // constructor does not check whether the line appeared.
            for (int i = 0; i < 300 && !Log.Contains("Application started"); i++) Thread.Sleep(100);

            using var rsa = RSA.Create(2048);
            // The subject's SERIALNUMBER carries the NIP 1111111111 with the TINPL- prefix.
            // Validity starts a day back, so the certificate is already valid when it is created.
            var request = new CertificateRequest("CN=Jan Kowalski, SERIALNUMBER=TINPL-1111111111", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Cert, certificate.ExportCertificatePem());
            // PKCS#8 private key, encrypted with AES-256-CBC and SHA-256 over 10000 iterations,
            // using the fixture's password.
            File.WriteAllText(Key, rsa.ExportEncryptedPkcs8PrivateKeyPem(Password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 10000)));
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>An FA(3) invoice file; issueDate null leaves P_1 out.</summary>
        public string Invoice(string seller, string buyer, string number, string issueDate = "2026-12-10", string created = "2026-12-11T10:00:00Z")
        {
            // A new GUID name per invoice. Callers that need fixed names move the file afterwards.
            string path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".xml");
            // The raw literal's indentation is removed up to the closing quotes. Totals are fixed
            // at net 100.00, VAT 23.00 and gross 123.00, and P_1 is written only when issueDate is
            // not null.
            File.WriteAllText(path, $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
                  <Naglowek><KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</KodFormularza><WariantFormularza>3</WariantFormularza><DataWytworzeniaFa>{created}</DataWytworzeniaFa></Naglowek>
                  <Podmiot1><DaneIdentyfikacyjne><NIP>{seller}</NIP><Nazwa>Sprzedawca {seller}</Nazwa></DaneIdentyfikacyjne></Podmiot1>
                  <Podmiot2><DaneIdentyfikacyjne><NIP>{buyer}</NIP><Nazwa>Nabywca {buyer}</Nazwa></DaneIdentyfikacyjne></Podmiot2>
                  <Fa><KodWaluty>PLN</KodWaluty>{(issueDate == null ? "" : $"<P_1>{issueDate}</P_1>")}<P_2>{number}</P_2><P_13_1>100.00</P_13_1><P_14_1>23.00</P_14_1><P_15>123.00</P_15><RodzajFaktury>VAT</RodzajFaktury></Fa>
                </Faktura>
                """);
            return path;
        }

        /// <summary>Runs the built tool as users do and returns its exit code and console.</summary>
        public (int Code, string Output) Run(params string[] args)
        {
            // Runs in the fixture folder, so files the tool writes by relative path end up there.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Dir };
            start.ArgumentList.Add(Path.Combine(Root, "src/KsefClient20/bin/Debug/net10.0/KsefClient20.dll"));
            foreach (var a in args) start.ArgumentList.Add(a);
            using var process = Process.Start(start);
            // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
            // child while the parent waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>Runs an operation signed in for the NIP with the run's certificate.</summary>
        public (int Code, string Output) RunSigned(string nip, params string[] args)
            => Run(new[] { "-ksefUrl", Url, "-crtFile", Cert, "-keyFile", Key, "-crtPassword", Password, "-nip", nip }.Concat(args).ToArray());

        public void Dispose()
        {
            // Kills the server process started by the constructor.
            server.Kill();
        }
    }

    /// <summary>
    /// Tests marked [Collection("ksef")] share one fixture instance, and so one server.
    /// </summary>
    [CollectionDefinition("ksef")]
    public class KsefCollection : ICollectionFixture<KsefFixture> { }
}
