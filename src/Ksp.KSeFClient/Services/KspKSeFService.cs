/*
 * Turns one RequestModel into one answer file per company. DoWork loads the user's certificate
 * once, then for each company dispatches on its Action to Send, Download or CheckPermission; these
 * sign in through Authenticate and talk to KSeF, and Save serializes the returned answer as XML
 * into the company's PathLog. Every KSeF call goes through Limited, which waits on the shared
 * IKsefApiLimitService first, so calls from all steps and companies are spaced by it.
 * WaitUntilDone polls batch sessions and invoice exports until they report 200. An action catches
 * its own errors and writes them into that company's answer, so the loop goes on to the next
 * company.
 */
using KSeF.Client.Api.Builders.Auth;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.BatchSession;
using Ksp.KSeFClient.Core;
using Ksp.KSeFClient.Model;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Xml.Serialization;

namespace Ksp.KSeFClient
{
    /// <summary>
    /// Runs the request: signs in for each company with the user's certificate and sends its
    /// invoices, downloads its purchase invoices or checks its permissions, as its Akcja says, and
    /// writes the answer into path_log as &lt;Akcja&gt;_&lt;Nrf&gt;.xml.
    /// </summary>
    public class KspKSeFService : IKspKSeFService
    {
        /// <summary>
        /// request supplies the user's certificate files and the list of companies. settings
        /// supplies the attempt counts and sleep times passed to WaitUntilDone.
        /// </summary>
        private readonly RequestModel request;
        private readonly IClientSettings settings;
        private readonly IKsefApiLimitService limitService;
        private readonly IKSeFClient ksefClient;
        private readonly IAuthorizationClient authorizationClient;
        private readonly ICryptographyService cryptographyService;
        private readonly ILogger<KspKSeFService> logger;

        public KspKSeFService(RequestModel request, IClientSettings settings, IKsefApiLimitService limitService, IKSeFClient ksefClient,
            IAuthorizationClient authorizationClient, ICryptographyService cryptographyService, ILogger<KspKSeFService> logger)
        {
            this.request = request;
            this.settings = settings;
            this.limitService = limitService;
            this.ksefClient = ksefClient;
            this.authorizationClient = authorizationClient;
            this.cryptographyService = cryptographyService;
            this.logger = logger;
        }

        /// <summary>
        /// A company's error, a certificate that can't be loaded among them, goes into its answer,
        /// and the next company goes on.
        /// </summary>
        public async Task DoWork(CancellationToken cancellationToken)
        {
            // The certificate is read once for all companies. A failure is kept as text rather
            // than ending DoWork, so each company can report it in its own answer.
            X509Certificate2? certificate = null;
            string? certificateError = null;
            try
            {
                // Certificate is the PEM certificate file, Key the encrypted PEM private key file
                // and Password the password that decrypts that key.
                certificate = X509Certificate2.CreateFromEncryptedPemFile(request.User.Certificate, request.User.Password, request.User.Key);
            }
            catch (Exception ex)
            {
                certificateError = "Nie udało się wczytać certyfikatu: " + ex.Message;
                logger.LogError(ex, "Nie udało się wczytać certyfikatu {Certificate}", request.User.Certificate);
            }

            foreach (var company in request.Companies)
            {
                logger.LogInformation("Firma {Nip}, akcja {Action}", company.TaxId, company.Action);
                // The signer is invoked only inside each action's try block. A certificate that
                // failed to load therefore throws KspKSeFException with the saved message there,
                // and that message lands in the company's answer. certificateError is set whenever
                // certificate is null, because one of the two assignments above always runs.
                Func<X509Certificate2> signer = () => certificate ?? throw new KspKSeFException(certificateError!);
                // The Action string is matched case-sensitively. An unknown action is only logged,
                // and no answer file is written for it.
                switch (company.Action)
                {
                    case "Send":
                        // Only the action's own errors are caught; an exception thrown by Save
                        // propagates out of DoWork.
                        Save(await Send(company, signer, cancellationToken), company);
                        break;
                    case "Download":
                        Save(await Download(company, signer, cancellationToken), company);
                        break;
                    case "CheckPermission":
                        Save(await CheckPermission(company, signer, cancellationToken), company);
                        break;
                    default:
                        logger.LogWarning("Nieznana akcja {Action} firmy {Nip}", company.Action, company.TaxId);
                        break;
                }
            }
        }

        /// <summary>The same sign-in as KsefClient20's: a signed challenge, then the access and refresh tokens.</summary>
        public async Task<AuthenticationOperationStatusResponse> Authenticate(string taxId, X509Certificate2 certificate)
        {
            // Each of the four KSeF calls below goes through Limited. The challenge goes into a
            // token request whose context is the company's NIP and whose subject is identified by
            // the certificate subject.
            var challenge = await Limited(() => ksefClient.GetAuthChallengeAsync());
            var unsigned = AuthTokenRequestBuilder.Create()
                .WithChallenge(challenge.Challenge)
                .WithContext(AuthenticationTokenContextIdentifierType.Nip, taxId)
                .WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject)
                .Build();
            // The token request is serialized to XML and signed with the certificate. The signed
            // XML is then submitted with verifyCertificateChain set to false.
            string signed = SignatureService.Sign(AuthenticationTokenRequestSerializer.SerializeToXmlString(unsigned), certificate);
            var operation = await Limited(() => authorizationClient.SubmitXadesAuthRequestAsync(signed, false));

            AuthStatus status;
            int attempts = 0;
            // Polls the status while it reports 100: the first poll is immediate, each later poll
            // comes one second after the previous one, and polling stops after 60 polls. Example:
            // 100 on polls 1 to 3 and 200 on poll 4 gives three one-second delays. The delay
            // ignores the cancellation token.
            while ((status = await Limited(() => authorizationClient.GetAuthStatusAsync(operation.ReferenceNumber, operation.AuthenticationToken.Token))).Status.Code == 100 && ++attempts < 60)
                await Task.Delay(TimeSpan.FromSeconds(1));
            // Any final code other than 200 throws, including a code still at 100 after the 60th
            // poll.
            if (status.Status.Code != 200)
                throw new KspKSeFException($"Uwierzytelnianie nie powiodło się. Kod: {status.Status.Code}, Opis: {status.Status.Description}");

            // The response carries both the access token and the refresh token; Download passes
            // the refresh token on to GetInvoices.
            return await Limited(() => authorizationClient.GetAccessTokenAsync(operation.AuthenticationToken.Token));
        }

        /// <summary>
        /// Sends every *.xml of path_xml in one batch session: the zip of them, encrypted with
        /// AES, in one part. The answer has one Plik per file with its status, KSeF number or error.
        /// </summary>
        private async Task<EndSendResponseModel> Send(Company company, Func<X509Certificate2> certificate, CancellationToken cancellationToken)
        {
            // CurrentDate is local time, taken when the answer is started.
            var answer = new EndSendResponseModel { CurrentDate = DateTime.Now };
            List<string> files;
            try
            {
                // Files are sorted by their path with the default string comparer. The zip entries
                // and the answer list follow this order.
                files = Directory.GetFiles(company.PathXml, "*.xml").OrderBy(f => f).ToList();
            }
            catch (Exception ex)
            {
                // No file carries the error, and the Send answer has no Err of its own.
                logger.LogError(ex, "Nie można odczytać katalogu {Path} firmy {Nip}", company.PathXml, company.TaxId);
                answer.Remarks = "Nie można odczytać katalogu path_xml: " + ex.Message;
                return answer;
            }
            // Every file gets an entry before any KSeF call, so a later failure can be reported
            // per file. Name is the bare file name; it is also the entry name inside the zip and
            // the key that KSeF's results are matched on below.
            answer.Files = files.Select(f => new Model.FileInfo { Name = Path.GetFileName(f) }).ToList();
            // With no files, nothing is signed in or sent, and the answer holds only the remark.
            if (files.Count == 0)
            {
                answer.Remarks = "Brak plików xml do wysłania";
                return answer;
            }
            try
            {
                string token = (await Authenticate(company.TaxId, certificate())).AccessToken.Token;

                var zip = new MemoryStream();
                // leaveOpen true keeps the MemoryStream usable after the archive is disposed. The
                // archive has to be disposed before ToArray, because the zip's central directory
                // is written only at disposal.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    foreach (var file in files)
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                // A fresh AES key and IV for this session. EncryptionInfo carries the key wrapped
                // for KSeF, while CipherKey and CipherIv stay local to encrypt the zip.
                var encryption = cryptographyService.GetEncryptionData();
                byte[] encrypted = cryptographyService.EncryptBytesWithAES256(zip.ToArray(), encryption.CipherKey, encryption.CipherIv);
                // The batch declares size and SHA hash twice: once for the plain zip and once for
                // its single encrypted part.
                var zipMetadata = cryptographyService.GetMetaData(zip.ToArray());
                var partMetadata = cryptographyService.GetMetaData(encrypted);

                // FormCode is FA with schema 1-0E under the FA3 system code. OfflineMode is set
                // only when Offline is exactly true, so a null value counts as online.
                var session = await Limited(() => ksefClient.OpenBatchSessionAsync(new OpenBatchSessionRequest
                {
                    FormCode = new FormCode { SystemCode = SystemCodeHelper.GetSystemCode(SystemCode.FA3), SchemaVersion = "1-0E", Value = "FA" },
                    BatchFile = new BatchFile
                    {
                        FileSize = zipMetadata.FileSize, FileHash = zipMetadata.HashSHA,
                        FileParts = [new BatchFilePart { OrdinalNumber = 1, FileSize = partMetadata.FileSize, FileHash = partMetadata.HashSHA }]
                    },
                    Encryption = encryption.EncryptionInfo,
                    OfflineMode = company.Offline == true
                }, token, cancellationToken));
                logger.LogInformation("Otwarto sesję wsadową {Reference}", session.ReferenceNumber);
                // Single() throws unless the session returns exactly one upload request, matching
                // the one part declared above. This upload call takes no access token.
                await Limited(() => ksefClient.SendBatchPartAsync(session.PartUploadRequests.Single(), encrypted, cancellationToken));
                await Limited(() => ksefClient.CloseBatchSessionAsync(session.ReferenceNumber, token, cancellationToken));

                // Waits for session status 200 using the batch polling settings. A code of 400 or
                // more, or running out of attempts, throws to the catch below, and every file then
                // gets that message.
                await WaitUntilDone(() => Limited(() => ksefClient.GetSessionStatusAsync(session.ReferenceNumber, token, cancellationToken)), s => s.Status,
                    $"Sesja {session.ReferenceNumber}", "nie została przetworzona", settings.WaitForBatchStatusMaxAttempts, settings.WaitForBatchStatusSleepTimeSeconds, cancellationToken);

                // The page size is the number of files sent, so a single page can hold a result
                // for each of them.
                var invoices = await Limited(() => ksefClient.GetSessionInvoicesAsync(session.ReferenceNumber, token, files.Count, cancellationToken));
                foreach (var file in answer.Files)
                {
                    // Results are matched by InvoiceFileName. A file without a matching result
                    // keeps its Status, KsefNumber and ErrorMessage unset.
                    var invoice = invoices.Invoices.FirstOrDefault(i => i.InvoiceFileName == file.Name);
                    if (invoice == null)
                        continue;
                    file.Status = invoice.Status.Code;
                    file.KsefNumber = invoice.KsefNumber;
                    // Codes of 400 and above are errors and copy KSeF's description. Lower codes
                    // leave ErrorMessage unset.
                    if (invoice.Status.Code >= 400)
                        file.ErrorMessage = invoice.Status.Description;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Wysyłka firmy {Nip} nie powiodła się", company.TaxId);
                // Any failure after the file list was built, sign-in included, writes the same
                // message into every file's ErrorMessage.
                answer.Files.ForEach(f => f.ErrorMessage = ex.Message);
            }
            return answer;
        }

        private async Task<EndDownloadResponseModel> Download(Company company, Func<X509Certificate2> certificate, CancellationToken cancellationToken)
        {
            var answer = new EndDownloadResponseModel { CurrentDate = DateTime.Now };
            try
            {
                var tokens = await Authenticate(company.TaxId, certificate());
                // Only the count goes into the answer; GetInvoices writes the invoice files
                // themselves to PathXml.
                var invoices = await GetInvoices(company, tokens.AccessToken.Token, tokens.RefreshToken, InvoiceSubjectType.Subject2, cancellationToken);
                answer.Remarks = $"Pobrano faktur: {invoices.Count}";
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Pobieranie faktur firmy {Nip} nie powiodło się", company.TaxId);
                // On failure only ErrorMessage is set, and Remarks stays empty.
                answer.ErrorMessage = ex.Message;
            }
            return answer;
        }

        /// <summary>
        /// Exports the invoices of od_daty to do_daty (by permanent storage date) and saves each XML
        /// into path_xml. While a package is truncated, the next export starts from its
        /// LastPermanentStorageDate. An access token refused as expired is refreshed and the call
        /// repeated. Returns the packages' metadata, each invoice once.
        /// </summary>
        public async Task<List<InvoiceSummary>> GetInvoices(Company company, string accessToken, TokenInfo refreshToken, InvoiceSubjectType subjectType, CancellationToken cancellationToken)
        {
            var result = new List<InvoiceSummary>();
            // token is captured by Call and replaced when it is refreshed, so every later call in
            // this method uses the newest token.
            string token = accessToken;
            // Runs one KSeF call with the current token. On a 401 response it refreshes the access
            // token once and repeats the call. A second 401, or any other error, propagates to the
            // caller.
            async Task<T> Call<T>(Func<string, Task<T>> call)
            {
                try
                {
                    return await Limited(() => call(token));
                }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.LogInformation("Odświeżenie tokena dostępu: {Message}", ex.Message);
                    token = (await Limited(() => authorizationClient.RefreshAccessTokenAsync(refreshToken.Token, cancellationToken))).AccessToken.Token;
                    return await Limited(() => call(token));
                }
            }

            // The folder is created before the loop so that ExtractToFile has a place to write.
            Directory.CreateDirectory(company.PathXml);
            // The seed has IsTruncated true, so the loop runs at least once, starting at DateFrom.
            var export = new ExportInvoiceResult { IsTruncated = true, LastPermanentStorageDate = company.DateFrom };
            while (export.IsTruncated)
            {
                // Each export gets its own key and IV. They are kept to decrypt that export's
                // package.
                var encryption = cryptographyService.GetEncryptionData();
                // From is the previous package's last storage date: DateFrom on the first pass, or
                // MinValue when that is null. To is one tick before the midnight that ends
                // DateTo's day, or now when DateTo is null. Example: DateTo of day D at 14:00
                // gives D at 23:59:59.9999999.
                var filters = new InvoiceQueryFilters
                {
                    SubjectType = subjectType,
                    DateRange = new DateRange
                    {
                        From = export.LastPermanentStorageDate ?? DateTime.MinValue,
                        To = company.DateTo?.Date.AddDays(1).AddTicks(-1) ?? DateTime.Now,
                        DateType = DateType.PermanentStorage
                    }
                };
                // The export call returns only a reference number; the package is fetched after
                // the status reaches 200.
                var operation = await Call(t => ksefClient.ExportInvoicesAsync(new InvoiceExportRequest { Encryption = encryption.EncryptionInfo, Filters = filters }, t, cancellationToken));

                // Polling also goes through Call, so a token that expires during a long wait is
                // refreshed. Attempts and sleep times come from the export settings.
                var status = await WaitUntilDone(() => Call(t => ksefClient.GetInvoiceExportStatusAsync(operation.ReferenceNumber, t, cancellationToken)), s => s.Status,
                    $"Eksport {operation.ReferenceNumber}", "nie został przygotowany", settings.WaitForInvoiceExportStatusMaxAttempts, settings.WaitForInvoiceExportStatusSleepTimeSeconds, cancellationToken);

                var encrypted = new List<byte>();
                foreach (var part in status.Package.Parts.OrderBy(p => p.OrdinalNumber))
                    encrypted.AddRange(await Limited(() => ksefClient.DownloadPackagePartAsync(part, cancellationToken)));
                byte[] zip = cryptographyService.DecryptBytesWithAES256(encrypted.ToArray(), encryption.CipherKey, encryption.CipherIv);
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // _metadata.json holds the package's invoice list. Every other entry is
                        // written to PathXml under its bare entry name, overwriting any file of
                        // the same name.
                        if (entry.FullName == "_metadata.json")
                        {
                            using var stream = entry.Open();
                            var metadata = JsonSerializer.Deserialize<PagedInvoiceResponse>(stream, global::KSeF.Client.Clients.KSeFClient.Json)!;
                            // Invoices already collected from an earlier package are skipped by
                            // KsefNumber. Consecutive exports can overlap, because each new From
                            // is the previous package's LastPermanentStorageDate.
                            result.AddRange(metadata.Invoices.Where(i => !result.Any(r => r.KsefNumber == i.KsefNumber)));
                        }
                        else
                            entry.ExtractToFile(Path.Combine(company.PathXml, entry.Name), true);
                    }
                }
                logger.LogInformation("Eksport {Reference}: {Count} faktur", operation.ReferenceNumber, status.Package.InvoiceCount);
                // The loop continues while the package is truncated, from its last storage date
                // converted to UTC.
                export = new ExportInvoiceResult { IsTruncated = status.Package.IsTruncated, LastPermanentStorageDate = status.Package.LastPermanentStorageDate?.UtcDateTime };
            }
            return result;
        }

        private async Task<EndChceckPermissionModel> CheckPermission(Company company, Func<X509Certificate2> certificate, CancellationToken cancellationToken)
        {
            var answer = new EndChceckPermissionModel { CurrentDate = DateTime.Now };
            try
            {
                string token = (await Authenticate(company.TaxId, certificate())).AccessToken.Token;
                // Permissions are matched by exact name: InvoiceWrite sets SendInvoices and
                // InvoiceRead sets ReadInvoices. On error both keep their defaults, and
                // ErrorMessage carries the message.
                var permissions = await Limited(() => ksefClient.GetContextPermissionsAsync(token, cancellationToken));
                answer.SendInvoices = permissions.Permissions.Contains("InvoiceWrite");
                answer.ReadInvoices = permissions.Permissions.Contains("InvoiceRead");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Sprawdzenie uprawnień firmy {Nip} nie powiodło się", company.TaxId);
                answer.ErrorMessage = ex.Message;
            }
            return answer;
        }

        /// <summary>
        /// Polls until the status code is 200 and returns that reply, every sleepSeconds and at
        /// most maxAttempts times. A code of 400 or more, or the last attempt, throws.
        /// </summary>
        private static async Task<T> WaitUntilDone<T>(Func<Task<T>> poll, Func<T, StatusInfo> statusOf, string what, string notDone,
            int maxAttempts, int sleepSeconds, CancellationToken cancellationToken)
        {
            // Example with maxAttempts 3 and sleepSeconds 5: codes 100, 100, 100 give two 5-second
            // sleeps, then a throw on attempt 3. Codes 100, 200 return after one sleep. A
            // maxAttempts of 0 or less still polls once before throwing.
            for (int attempt = 1; ; attempt++)
            {
                var reply = await poll();
                var status = statusOf(reply);
                if (status.Code == 200)
                    return reply;
                if (status.Code >= 400)
                    throw new KspKSeFException($"{what}: {status.Code} {status.Description}");
                if (attempt >= maxAttempts)
                    throw new KspKSeFException($"{what} {notDone} po {attempt} próbach");
                await Task.Delay(TimeSpan.FromSeconds(sleepSeconds), cancellationToken);
            }
        }

        private async Task<T> Limited<T>(Func<Task<T>> call)
        {
            // The wait on the shared limiter ignores cancellation. The call itself starts only
            // once the limiter lets it through.
            await limitService.WaitAsync(CancellationToken.None);
            return await call();
        }

        private async Task Limited(Func<Task> call)
        {
            await limitService.WaitAsync(CancellationToken.None);
            await call();
        }

        /// <summary>
        /// The answer file is named from Action and Nrf in PathLog, and File.Create overwrites an
        /// earlier answer with the same name. The serializer is built for T, the static type of the
        /// answer that the caller passes.
        /// </summary>
        private static void Save<T>(T answer, Company company)
        {
            Directory.CreateDirectory(company.PathLog);
            using var stream = File.Create(Path.Combine(company.PathLog, $"{company.Action}_{company.Nrf}.xml"));
            new XmlSerializer(typeof(T)).Serialize(stream, answer);
        }
    }
}
