/*
 * Wraps a KSeF client for a command-line tool. The tool authenticates with a certificate and a
 * signed challenge, sends invoices through online sessions, polls invoice status, queries invoice
 * metadata, downloads an invoice, checks the connection and draws verification QR codes as JPEG
 * files. Every remote operation starts with Authenticate, which appends progress lines to the
 * caller's result list and returns null when authentication does not end with code 200. Before
 * each remote step the code sets stageInfo, so the catch blocks can print the step that failed.
 * All library calls are blocking, through .Result and .Wait(). The JSON-mapped enums and classes
 * at the top describe a service status with its list of messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading.Tasks;
using KSeF.Client.Api.Builders.Online;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Invoices.Common;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Core.Models.Sessions.OnlineSession.Send;
using KSeF.Client.DI;
using KsefClient20;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QRCoder;
using KsefQR = KSeF.Client.Api.Services.QrCodeService;


internal enum ExitCode
{
    ecOk = 0,
    ecException = 1,
    ecMissingParam = 2
}
internal enum KsefOperation
{
    ksefUnknown = 0,
    ksefSendInvoice = 1,
    ksefInvoiceStatus = 2,
    ksefGenQr = 3,
    ksefConnectionCheck = 4,
    ksefGetInvoicesMetadata = 5,
    ksefGetInvoice = 6,
    ksefGenQrOffline = 7,
    ksefLatarniaStatus = 8,
    ksefLatarniaMessages = 9
 }


namespace KsefClient20
{
    /// <summary>
    /// JsonStringEnumConverter reads and writes the member names as JSON strings instead of
    /// numbers, so renaming a member changes the text it matches.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum KsefStatus
    {
        AVAILABLE,
        MAINTENANCE,
        FAILURE,
        TOTAL_FAILURE
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MessageType
    {
        FAILURE_START,
        FAILURE_END,
        MAINTENANCE_ANNOUNCEMENT
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MessageCategory
    {
        FAILURE,
        TOTAL_FAILURE,
        MAINTENANCE
    }

    /// <summary>
    /// One status message. End is nullable, so a message without an end time is stored as null
    /// instead of failing to read.
    /// </summary>
    public class Message
    {
        public string Id { get; set; }
        public int EventId { get; set; }
        public MessageCategory Category { get; set; }
        public MessageType Type { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
        public int Version { get; set; }
        public DateTime Published { get; set; }
    }

    /// <summary>
    /// Service status together with its messages. The JSON "status" field reaches StatusValue
    /// through the Status property.
    /// </summary>
    public class StatusLatarnia
    {
        /// <summary>
        /// Backing value for Status. Because it is public, System.Text.Json also reads and writes
        /// it under its own name, StatusValue.
        /// </summary>
        public KsefStatus StatusValue { get; set; }

        // JSON: "status"
        [JsonPropertyName("status")]
        public KsefStatus Status
        {
            get { return StatusValue; }
            set { StatusValue = value; }
        }

        public List<Message> Messages { get; set; }
    }






    /// <summary>
    /// Holds the three injected KSeF services and the current step name. One instance runs one
    /// operation at a time, because stageInfo is shared by every method.
    /// </summary>
    public class KsefWrapper
    {
        private readonly IKSeFClient ksefClient;
        private readonly KSeF.Client.Core.Interfaces.Services.ICryptographyService cryptographyService;
        private readonly IAuthorizationClient authorizationClient;
        /// <summary>
        /// Name of the step in progress, set just before each remote call. After a failed
        /// authentication it holds the failure text instead.
        /// </summary>
        public string stageInfo { get; set; }

        public KsefWrapper(IKSeFClient ksefClient, KSeF.Client.Core.Interfaces.Services.ICryptographyService cryptoClient, IAuthorizationClient authClient)
        {
            this.ksefClient = ksefClient;
            cryptographyService = cryptoClient;
            authorizationClient = authClient;
        }

        // -------------------------------------------------
        // wspólny zapis do pliku result.json
        // -------------------------------------------------
        private void SaveInvMetadataResultFile(List<KSeF.Client.Core.Models.Invoices.InvoiceSummary> aInvMetadata, string aResultFilePath)
        {
            // Maps each invoice summary to a row with Polish field names. Count is taken from the
            // input list, so it equals the number of rows written. Typ stores the invoice type
            // enum as its name.
            var result = new InvMetadataResult();
            result.Count = aInvMetadata.Count;
            foreach (var inv in aInvMetadata)
            {
                var invMetadata = new InvMetadaRow
                {
                    NumerKSeF = inv.KsefNumber,
                    Numer = inv.InvoiceNumber,
                    DataWystawienia = inv.IssueDate,
                    DataPrzyjeciaDoKsef = inv.InvoicingDate,
                    DaneSprzedawcy = inv.Seller,
                    DaneNabywcy = inv.Buyer,
                    WartoscNetto = inv.NetAmount,
                    WartoscVat = inv.VatAmount,
                    WartoscBrutto = inv.GrossAmount,
                    KodWluty = inv.Currency,
                    Typ = inv.InvoiceType.ToString()
                };
                result.InvMetada.Add(invMetadata);
            }

            var options = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                WriteIndented = true
            };
            // Overwrites any existing file at the path.
            File.WriteAllText(aResultFilePath, JsonSerializer.Serialize(result, options));
        }


        /// <summary>
        /// Authenticates, then reads invoice metadata page by page, 100 records per call, until the
        /// service reports no more pages. The finally block writes the result file in every case:
        /// after an authentication failure or an exception, the file holds whatever was collected,
        /// possibly Count 0 with no rows. Errors, including a FormatException from a badly
        /// formatted date, become the last entry in the returned list.
        /// </summary>
        public List<string> InvoiceMetadata(string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes, string aDataOd, string aDataDo, int aSubjectType, string aResultFile)
        {
            List<string> result = new List<string>();
            var invoices = new List<KSeF.Client.Core.Models.Invoices.InvoiceSummary> ();

            try
            {
                var accessToken = Authenticate(ref result, aNip, aCrtFile, aKeyFile, aCrtPassword, aTimeoutMinutes);
                if (accessToken == null || accessToken.AccessToken == null)
                {
                    return result;
                }

                // Values 1 to 4 pick Subject1 to Subject4. Any other number keeps the default,
                // Subject1.
                InvoiceSubjectType subjType = InvoiceSubjectType.Subject1;

                switch (aSubjectType)
                {
                    case 1:
                        subjType = InvoiceSubjectType.Subject1;
                        break;
                    case 2:
                        subjType = InvoiceSubjectType.Subject2;
                        break;
                    case 3:
                        subjType = InvoiceSubjectType.Subject3;
                        break;
                    case 4:
                        subjType = InvoiceSubjectType.Subject4;
                        break;
                }

                // Both dates must match dd-MM-yyyy exactly, with a two-digit day and month and a
                // four-digit year, or ParseExact throws. The range is matched against the issue
                // date.
                var filters = new InvoiceQueryFilters
                {
                    SubjectType = subjType,
                    DateRange = new DateRange
                    {
                        From = DateTime.ParseExact(aDataOd, "dd-MM-yyyy", CultureInfo.InvariantCulture),
                        To = DateTime.ParseExact(aDataDo, "dd-MM-yyyy", CultureInfo.InvariantCulture),
                        DateType = DateType.Issue
                    }
                };

                bool hasMore = true; 
                int pageOffset = 0;

                // pageOffset starts at 0 and grows by one after each page that reports HasMore.
                // The next call therefore asks for the following page, and the loop ends on the
                // first page without HasMore.
                while (hasMore)
                {
                    var resultInvMetadata = ksefClient.QueryInvoiceMetadataAsync(filters, accessToken.AccessToken.Token, pageOffset, 100).Result;
                    hasMore = resultInvMetadata?.HasMore == true;
                    if (hasMore)
                    {
                        pageOffset++;
                    }
                    invoices.AddRange(resultInvMetadata.Invoices);
                }
            }
            catch (Exception e)
            {
                result.Add(e.Message);
            }
            finally
            {
                SaveInvMetadataResultFile(invoices, aResultFile);
            }

            return result;
        }

        /// <summary>
        /// Authenticates and downloads one invoice by its KSeF number as a string. The finally
        /// block always writes invStream to the file. If authentication fails or the call throws,
        /// the file is overwritten with an empty string, and the error text, if any, is added to
        /// the result.
        /// </summary>
        public List<string> GetInvoice(string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes, string aResultFile, string ksefNumber)
        {
            List<string> result = new List<string>();
            string invStream = string.Empty;

            try
            {
                var accessToken = Authenticate(ref result, aNip, aCrtFile, aKeyFile, aCrtPassword, aTimeoutMinutes);
                if (accessToken == null || accessToken.AccessToken == null)
                {
                    return result;
                }

                invStream = ksefClient.GetInvoiceAsync(ksefNumber, accessToken.AccessToken.Token).Result;
            }
            catch (Exception e)
            {
                result.Add(e.Message);
            }
            finally
            {
               
                File.WriteAllText(aResultFile, invStream);
            }

            return result;
        }

        /// <summary>
        /// Polls the invoices of an existing session, given its reference number, until one reaches
        /// a code of 200 or higher, or the timeout runs out. Failed invoices are checked first.
        /// Only when that list is empty is the full invoice list read, and only that path reports
        /// the KSeF number. Only the first invoice of either list is looked at. The returned list
        /// ends with the last status line, which stays empty if no invoice was ever listed.
        /// </summary>
        public List<string> InvoiceStatus(string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes, string aReferenceNumber)
        {
            List<string> result = new List<string>();

            try
            {
                var accessToken = Authenticate(ref result, aNip, aCrtFile, aKeyFile, aCrtPassword, aTimeoutMinutes);
                if (accessToken == null || accessToken.AccessToken == null)
                {
                    return result;
                }

                var token = accessToken.AccessToken.Token;

                int statusCode = 0;
                DateTime startTime = DateTime.UtcNow;
                string statusDesc = string.Empty;
                string statusKsefNumber = string.Empty;

                // Checked only after each 10-second wait, because this is a do-while loop. With
                // aTimeoutMinutes 0 there is exactly one round. With 2 there are about 12 rounds,
                // plus the time the calls take.
                TimeSpan timeout = TimeSpan.FromMinutes(aTimeoutMinutes);

                do
                {
                    stageInfo = "GetSessionFailedInvoices";

                    var invoicesResponse = ksefClient
                    .GetSessionFailedInvoicesAsync(aReferenceNumber, token, 100)
                    .Result;

                    // Niech będzie co najmniej jedna faktura w sesji
                    if (invoicesResponse != null && invoicesResponse.Invoices != null && invoicesResponse.Invoices.Count > 0)
                    {
                        var firstInvoice = invoicesResponse.Invoices.First();
                        statusCode = firstInvoice.Status.Code;
                        statusDesc = $"{stageInfo};StatusCode={firstInvoice.Status.Code};StatusDesc={firstInvoice.Status.Description};";
                        // Codes below 200 count as still processing. A break leaves the loop at
                        // once and skips the wait.
                        if (statusCode >= 200)
                        {
                            break;
                        }
                    }
                    else
                    {
                        stageInfo = "GetSessionInvoicesAsync";

                        var invoicesResponse2 = ksefClient
                       .GetSessionInvoicesAsync(aReferenceNumber, token, 100)
                       .Result;

                        // Niech będzie co najmniej jedna faktura w sesji
                        if (invoicesResponse2 != null && invoicesResponse2.Invoices != null && invoicesResponse2.Invoices.Count > 0)
                        {
                            var firstInvoice = invoicesResponse2.Invoices.First();
                            statusCode = firstInvoice.Status.Code;
                            statusDesc = $"{stageInfo};StatusCode={firstInvoice.Status.Code};StatusDesc={firstInvoice.Status.Description};KsefNumber={firstInvoice.KsefNumber};";
                            if (statusCode >= 200)
                            {
                                break;
                            }
                            
                        }
                    }

                    // Reached only when no listed invoice has a final code, so each unfinished
                    // round costs 10 seconds.
                    Task.Delay(TimeSpan.FromSeconds(10)).Wait();

                } while (statusCode < 200 && DateTime.UtcNow - startTime < timeout);

                result.Add(statusDesc);
            }
            catch (Exception exception)
            {
                // Errors go to the console and, as the last message, to result, so the caller can
                // tell a failure from an empty status.
                Console.WriteLine($"STAGEINFO={stageInfo}");
                Console.WriteLine(exception.Message);
                result.Add(exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Oblicza SHA-256 z pliku i zwraca wynik w Base64.
        /// </summary>
        private string ComputeSha256Base64(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = sha.ComputeHash(stream);
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Finds the issue date for the invoice QR link. It first takes the first element with
        /// local name P_1 anywhere in the document, ignoring the namespace, and it must be exactly
        /// yyyy-MM-dd. Otherwise it takes DataWytworzeniaFa, parsed as UTC, keeping only the date.
        /// If neither gives a date, it falls back to the local current time, including the time of
        /// day.
        /// </summary>
        private DateTime GetIssueDateFromXml(string xmlFilePath)
        {
            string xmlText = File.ReadAllText(xmlFilePath);
            // With PreserveWhitespace, text next to a date is kept, so a P_1 value with
            // surrounding spaces fails the exact parse and falls through to the next source.
            var doc = System.Xml.Linq.XDocument.Parse(xmlText, System.Xml.Linq.LoadOptions.PreserveWhitespace);

            var p1 = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "P_1")?.Value;
            if (!string.IsNullOrWhiteSpace(p1) && DateTime.TryParseExact(p1, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dRoot))
                return dRoot;

            var dwItem = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "DataWytworzeniaFa")?.Value;
            if (!string.IsNullOrWhiteSpace(dwItem) && DateTime.TryParse(dwItem,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt))
                return dt.Date;

            return DateTime.Now;
        }


        /// <summary>
        /// Proves that authentication and session handling work by opening an online session and
        /// closing it straight away, without sending anything. Nothing here is caught, so every
        /// exception goes to the caller, and the lines added so far stay in resultList.
        /// </summary>
        public void CheckConnection(string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes, ref List<string> resultList)
        {

            var accessToken = Authenticate(ref resultList, aNip, aCrtFile, aKeyFile, aCrtPassword, aTimeoutMinutes);

            stageInfo = "WarmupAsync";
            // Warm-up runs before GetEncryptionData, in the same order SendInvoice uses.
            cryptographyService.WarmupAsync().Wait();

            var encryptionData = cryptographyService.GetEncryptionData();

            // The session declares the FA3 form code with "1-0E" and "FA", and carries the
            // encrypted symmetric key and IV. Invoices sent in this session would have to be
            // encrypted with the matching key from encryptionData.
            OpenOnlineSessionRequest openOnlineSessionRequest = OpenOnlineSessionRequestBuilder.Create()
                           .WithFormCode(SystemCodeHelper.GetSystemCode(SystemCode.FA3), "1-0E", "FA")
                           .WithEncryption(encryptionData.EncryptionInfo.EncryptedSymmetricKey, encryptionData.EncryptionInfo.InitializationVector)
                           .Build();

            stageInfo = "OpenOnlineSession";

            var refNumberOnline = ksefClient.OpenOnlineSessionAsync(openOnlineSessionRequest, accessToken.AccessToken.Token).Result;

            resultList.Add($"{stageInfo};ReferenceNumber={refNumberOnline.ReferenceNumber};");

            stageInfo = "CloseOnlineSessionAsync";

            // Awaited, so the success line is added only after the close has finished, and a
            // failed close throws to the caller.
            ksefClient.CloseOnlineSessionAsync(refNumberOnline.ReferenceNumber, accessToken.AccessToken.Token).Wait();

            resultList.Add($"{stageInfo};SessionClosed;");
        }

        /// <summary>
        /// Builds the certificate-verification QR code for an invoice issued offline. The link is
        /// made from the NIP, used both as the context identifier and as the seller, the
        /// certificate serial number, the SHA-256 of the XML file and the certificate itself. The
        /// image gets two labels, first "CERTYFIKAT", then the invoice number below it, and is
        /// saved as JPEG to the genQr path. Returns false for an empty path. The certificate is
        /// loaded before that check, so a bad certificate, key or password throws even then.
        /// </summary>
        public bool GenQrOffline(string genQr, string nip, string xmlFilePath, string ksefInvoiceNumber, string ksefUrl, string ksefQrUrl, int qrPixels, string certFile, string keyFile, string password)
        {
            var client = new KSeF.Client.Api.Services.VerificationLinkService(new KSeFClientOptions
            {
                BaseUrl = ksefUrl,
                BaseQRUrl = ksefQrUrl
            });

            // Reads the certificate and its password-encrypted private key from separate PEM
            // files.
            var cert_verification = X509Certificate2.CreateFromEncryptedPemFile(certFile, password, keyFile);
            
            if (!genQr.Equals(string.Empty) && cert_verification != null)
            {
                // Module size 20 and image size 300 are passed as fixed values.
                var png = KsefQR.GenerateQrCode(client.BuildCertificateVerificationUrl(nip, KSeF.Client.Core.Models.QRCode.QRCodeContextIdentifierType.Nip, nip, cert_verification.SerialNumber, ComputeSha256Base64(xmlFilePath), cert_verification, "")
                , 20, 300);

                using (var im = System.Drawing.Image.FromStream(new MemoryStream(KsefQR.AddLabelToQrCode(KsefQR.AddLabelToQrCode(png, "CERTYFIKAT", 14), ksefInvoiceNumber, 14))))
                {
                    im.Save(genQr, System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the invoice-verification QR code from the NIP, the issue date read from the XML
        /// and the SHA-256 of the file. It adds the invoice number as a label and saves the image
        /// as JPEG to the genQr path. An empty path writes nothing and returns false.
        /// </summary>
        public bool GenQr(string genQr, string nip, string xmlFilePath, string ksefInvoiceNumber, string ksefUrl, string ksefQrUrl, int qrPixels)
        {
            var client = new KSeF.Client.Api.Services.VerificationLinkService(new KSeFClientOptions
            {
                BaseUrl = ksefUrl,
                BaseQRUrl = ksefQrUrl
            });

            if (!genQr.Equals(string.Empty))
            {
                var invoiceHash = ComputeSha256Base64(xmlFilePath);
                DateTime issueDate = GetIssueDateFromXml(xmlFilePath);

                var png = KsefQR.GenerateQrCode(client.BuildInvoiceVerificationUrl(nip, issueDate, invoiceHash), 20, qrPixels);
                // AddLabelToQrCode returns image bytes, which are decoded and saved again as JPEG,
                // so the file is JPEG whatever its extension.
                using (var im = System.Drawing.Image.FromStream(new MemoryStream(KsefQR.AddLabelToQrCode(png, ksefInvoiceNumber, 14))))
                {
                    im.Save(genQr, System.Drawing.Imaging.ImageFormat.Jpeg);
                }

                return true;
            }

            return false;

        }

        /// <summary>
        /// Sends one invoice XML. The steps are: authenticate, get the encryption data, encrypt the
        /// file with AES-256, open an online session carrying the wrapped key, send, poll until the
        /// invoice has a final code or the timeout runs out, then close the session. The session
        /// reference number is recorded as soon as the session opens, so it is known even if a
        /// later step fails. Any exception is printed with the current stage and added as the last
        /// entry.
        /// </summary>
        public List<string> SendInvoice(string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes, string xmlInvoicePath, bool offlineMode)
        {
            List<string> resultList = new List<string>();

            try
            {
                var accessToken = Authenticate(ref resultList, aNip, aCrtFile, aKeyFile, aCrtPassword, aTimeoutMinutes);
                if (accessToken == null || accessToken.AccessToken == null)
                {
                    return resultList;
                }
                string token = accessToken.AccessToken.Token;

                stageInfo = "WarmupAsync";
                cryptographyService.WarmupAsync().Wait();
                var encryptionData = cryptographyService.GetEncryptionData();

                byte[] invoiceBytes = File.ReadAllBytes(xmlInvoicePath);

                stageInfo = "EncryptBytesWithAES256";
                // The hash and size of both the plain and the encrypted bytes go into the request.
                // The plain file is read once, so both sets of values come from the same bytes.
                byte[] encryptedInvoiceBytes = cryptographyService.EncryptBytesWithAES256(invoiceBytes, encryptionData.CipherKey, encryptionData.CipherIv);

                FileMetadata invoiceMetadata = cryptographyService.GetMetaData(invoiceBytes);
                FileMetadata encryptedMetadata = cryptographyService.GetMetaData(encryptedInvoiceBytes);


                stageInfo = "SendInvoiceOnlineSessionRequestBuilder";

                SendInvoiceRequest sendInvoiceOnlineSessionRequest = SendInvoiceOnlineSessionRequestBuilder.Create()
                    .WithInvoiceHash(invoiceMetadata.HashSHA, invoiceMetadata.FileSize)
                    .WithEncryptedDocumentHash(encryptedMetadata.HashSHA, encryptedMetadata.FileSize)
                    .WithEncryptedDocumentContent(Convert.ToBase64String(encryptedInvoiceBytes))
                    .WithOfflineMode(offlineMode)
                    .Build();

                stageInfo = "OpenOnlineSessionRequestBuilder";

                OpenOnlineSessionRequest openOnlineSessionRequest = OpenOnlineSessionRequestBuilder.Create()
                    .WithFormCode(SystemCodeHelper.GetSystemCode(SystemCode.FA3), "1-0E", "FA")
                    .WithEncryption(encryptionData.EncryptionInfo.EncryptedSymmetricKey, encryptionData.EncryptionInfo.InitializationVector)
                    .Build();
                stageInfo = "OpenOnlineSession";

                var refNumberOnline = ksefClient.OpenOnlineSessionAsync(openOnlineSessionRequest, token).Result;



                resultList.Add($"{stageInfo};ReferenceNumber={refNumberOnline.ReferenceNumber};");

                var invoices = ksefClient.SendOnlineSessionInvoiceAsync(sendInvoiceOnlineSessionRequest, refNumberOnline.ReferenceNumber, token).Result;


                SessionStatusResponse status;

                int statusCode = 0;
                DateTime startTime = DateTime.UtcNow;
                TimeSpan timeout = TimeSpan.FromMinutes(aTimeoutMinutes);
                string statusDesc = string.Empty;

                // Each round reads the session status first. The invoice lists are read only while
                // the session code is 100.
                do
                {
                    status = ksefClient.GetSessionStatusAsync(refNumberOnline.ReferenceNumber, token).Result;

                    if (status.Status != null)
                    {
                        if (status.Status.Code == 100)
                        {
                            //First can be fail and second success 
                            stageInfo = "GetSessionFailedInvoices";

                            SessionInvoicesResponse invoicesResponse = ksefClient
                            .GetSessionFailedInvoicesAsync(refNumberOnline.ReferenceNumber, token, 100)
                            .Result;

                            // Niech będzie co najmniej jedna faktura w sesji
                            if (invoicesResponse != null && invoicesResponse.Invoices != null && invoicesResponse.Invoices.Count > 0)
                            {
                                var firstInvoice = invoicesResponse.Invoices.First();
                                statusCode = firstInvoice.Status.Code;
                                statusDesc = $"{stageInfo};StatusCode={firstInvoice.Status.Code};StatusDesc={firstInvoice.Status.Description};";
                                if (statusCode >= 200)
                                {
                                    break;
                                }
                            }

                            // First failed, second success -----------
                            stageInfo = "GetSessionInvoicesAsync";

                            invoicesResponse = ksefClient
                           .GetSessionInvoicesAsync(refNumberOnline.ReferenceNumber, token, 100)
                           .Result;

                            // Niech będzie co najmniej jedna faktura w sesji
                            if (invoicesResponse != null && invoicesResponse.Invoices != null && invoicesResponse.Invoices.Count > 0)
                            {
                                var firstInvoice = invoicesResponse.Invoices.First();
                                statusCode = firstInvoice.Status.Code;
                                statusDesc = $"{stageInfo};StatusCode={firstInvoice.Status.Code};StatusDesc={firstInvoice.Status.Description};KsefNumber={firstInvoice.KsefNumber};";
                                if (statusCode >= 200)
                                {
                                    break;
                                }
                            }
                            Task.Delay(TimeSpan.FromSeconds(10)).Wait();
                        }
                        else
                        {
                            // In a do-while, continue jumps straight to the while condition. With
                            // any session code other than 100, the loop polls again at once
                            // without the 10-second wait, until a final invoice code or the
                            // timeout. The same happens when status.Status is null.
                            continue;
                        }
                    }
                } while ((statusCode < 200) && (DateTime.UtcNow - startTime < timeout));

                // Empty when no invoice reached a final code before the timeout.
                resultList.Add(statusDesc);

                stageInfo = "CloseOnlineSessionAsync";

                // Awaited, so the session is closed before the final status line is recorded
                // below, and a failed close is reported through the catch.
                ksefClient.CloseOnlineSessionAsync(refNumberOnline.ReferenceNumber, token).Wait();

                stageInfo = "GetSessionStatus";

                // Reports the last session status fetched in the loop, which can predate the
                // close.
                resultList.Add($"{stageInfo};StatusCode={status.Status.Code};StatusDesc={status.Status.Description};");
                stageInfo = "End";
            }
            catch (Exception e)
            {
                Console.WriteLine($"STAGEINFO={stageInfo}");
                Console.WriteLine(e.Message);
                resultList.Add(e.Message);
            }
            return resultList;
        }

      
        /// <summary>
        /// Performs certificate authentication. It gets a challenge, builds the token request for
        /// the NIP context with the subject identified by the certificate, signs it with XAdES and
        /// submits it. It then polls every second while the code is 100. On code 200 it fetches and
        /// returns the access and refresh tokens. Any other final code, or a timeout, adds a
        /// failure line and returns null. resultList is passed by ref but only appended to.
        /// </summary>
        private AuthenticationOperationStatusResponse Authenticate(ref List<string> resultList, string aNip, string aCrtFile, string aKeyFile, string aCrtPassword, int aTimeoutMinutes)
        {
            stageInfo = "GetAuthChallenge";

            var challenge = ksefClient.GetAuthChallengeAsync().Result;

            resultList.Add($"{stageInfo};challenge={challenge.Challenge};timestamp={challenge.Timestamp};");

            stageInfo = "GetAuthToken";

            var unsignedXml = KSeF.Client.Api.Builders.Auth.AuthTokenRequestBuilder.Create()
                .WithChallenge(challenge.Challenge)
                .WithContext(AuthenticationTokenContextIdentifierType.Nip, aNip)
                .WithIdentifierType(AuthenticationTokenSubjectIdentifierTypeEnum.CertificateSubject)
                .Build();

            string xmlUnsigned = AuthenticationTokenRequestSerializer.SerializeToXmlString(unsignedXml);

            // Reads the certificate and its password-encrypted private key from separate PEM
            // files. A wrong password or mismatched files throw here.
            X509Certificate2 certificate = X509Certificate2.CreateFromEncryptedPemFile(aCrtFile, aCrtPassword, aKeyFile);

            string signedSignatureXml = KSeF.Client.Api.Services.SignatureService.Sign(xmlUnsigned, certificate);

            // Records the signed XML, Base64-encoded, as one result line.
            resultList.Add($"{stageInfo};token={Convert.ToBase64String(Encoding.UTF8.GetBytes(signedSignatureXml))};");

            stageInfo = "SubmitXadesAuthRequest";

            var authOperationInfo = authorizationClient.SubmitXadesAuthRequestAsync(signedSignatureXml, false).Result;

            DateTime startTime = DateTime.UtcNow;
            TimeSpan timeout = TimeSpan.FromMinutes(aTimeoutMinutes);

            AuthStatus authStatus;

            do
            {
                authStatus = authorizationClient.GetAuthStatusAsync(
                    authOperationInfo.ReferenceNumber,
                    authOperationInfo.AuthenticationToken.Token).Result;

                // A code of 200 skips the wait, so success is returned without delay. Any code
                // other than 100 or 200 also ends the loop after one wait.
                if (authStatus.Status.Code != 200)
                {
                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                }
            }
            while ((authStatus.Status.Code == 100) && (DateTime.UtcNow - startTime < timeout));

            if (authStatus.Status.Code != 200)
            {
                // stageInfo now holds the failure text itself, so a later catch prints this
                // message as the stage.
                stageInfo = $"Uwierzytelnianie nie powiodło się. Kod: {authStatus.Status.Code}, Opis: {authStatus.Status.Description}";
                resultList.Add(stageInfo);
            }
            else
            {
                resultList.Add($"{stageInfo};");

                stageInfo = "GetAccessToken";
                var accessToken = authorizationClient.GetAccessTokenAsync(authOperationInfo.AuthenticationToken.Token).Result;

                // Missing tokens appear as empty strings only in the result line. The returned
                // response is not changed.
                string accessTokenStr = accessToken.AccessToken?.Token ?? string.Empty;
                string refreshTokenStr = accessToken.RefreshToken?.Token ?? string.Empty;

                resultList.Add($"{stageInfo};accessToken={accessTokenStr};refreshToken={refreshTokenStr};");
                
                return accessToken;
            }

            return null;
        }
    }

}
