/*
 * Runs a command-line tool for the KSeF service. It reads flag/value pairs and checks that the
 * inputs the chosen operation needs are present. It then builds a generic host to resolve the KSeF
 * client, cryptography and authorization services and hands them to KsefWrapper, which performs
 * the work. Most operations return lists of text lines; these are echoed to the console, each
 * followed by a blank line, and optionally saved to a result file in code page 1250. The Latarnia
 * operations bypass the wrapper and fetch status or messages over plain HTTP. The process exit
 * code reports success, missing parameters or an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using KSeF.Client.DI;
using KsefClient20;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

class Program
{        
    static void Main(string[] args)
    {            
        // Registering the code-pages provider is required on .NET Core for
        // Encoding.GetEncoding(1250), used when writing result files, to succeed instead of
        // throwing.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        string crtFile = string.Empty;
        string keyFile = string.Empty;
        string crtPassword = string.Empty;            
        // Two minutes applies only when -timeOutMinutes is absent. int.TryParse sets its out value
        // to 0 on failure, so a non-numeric value gives 0, not 2.
        int timeOutMinutes = 2;
        string nip = string.Empty;
        string invFile = string.Empty;
        // This overload of Enum.TryParse is case-sensitive, so the operation name must match the
        // enum member exactly.
        KsefOperation _operation = KsefOperation.ksefUnknown;            
        string resultFilePath = string.Empty;
        string invoiceElementReferenceNumber = string.Empty;
        string invKsefNumber = string.Empty;            
        string genQr = string.Empty;
        string ksefUrl = string.Empty;
        string ksefQrUrl = string.Empty;
        string dataOd = string.Empty;
        string dataDo = string.Empty;
        string invFilePath = string.Empty;
        string numerKSeF = string.Empty;

        // These three likewise fall to 0 when their flag is missing or not a number; for
        // offlineMode that means online sending.
        int rodzaj = 0;
        int qrPixels = 0;
        int offlineMode = 0;
        // Each flag takes the next argument as its value. A flag given as the last argument has
        // no value and is passed over. When a flag is repeated, the last value wins.
        for (int a = 0; a + 1 < args.Length; a++)
        {
            // Matching is exact and case-sensitive. A value is also examined as a flag on the next
            // pass, so "-nip -invFile x" sets nip to "-invFile" and then invFile to "x".
            if (args[a].Equals("-ksefUrl"))  
            {
                ksefUrl = args[a + 1];
            }
            if (args[a].Equals("-ksefQrUrl"))
            {
                ksefQrUrl = args[a + 1];
            }

            if (args[a].Equals("-qrPixels"))
            {
                int.TryParse(args[a + 1], out qrPixels);
            }
            else if (args[a].Equals("-nip"))
            {
                nip = args[a + 1];
            }
            else if (args[a].Equals("-invFile"))
            {
                invFile = args[a + 1];
            }
            else if (args[a].Equals("-ksefOperation"))
            {
                Enum.TryParse(args[a + 1], out _operation);
            }
            else if (args[a].Equals("-resultFilePath"))
            {
                resultFilePath = args[a + 1];
            }
            else if (args[a].Equals("-invoiceElementReferenceNumber"))
            {
                invoiceElementReferenceNumber = args[a + 1];
            }
            else if (args[a].Equals("-genQr"))
            {
                genQr = args[a + 1];
            }
            else if (args[a].Equals("-invKsefNumber"))
            {
                invKsefNumber = args[a + 1];
            }
            else if (args[a].Equals("-crtFile"))
            {
                crtFile = args[a + 1];
            }
            else if (args[a].Equals("-keyFile"))
            {
                keyFile = args[a + 1];
            }
            else if (args[a].Equals("-crtPassword"))
            {
                crtPassword = args[a + 1];
            }
            else if (args[a].Equals("-timeOutMinutes"))
            {
                int.TryParse(args[a + 1], out timeOutMinutes);
            }
            else if (args[a].Equals("-rodzajPodmiotu"))
            {
                int.TryParse(args[a + 1], out rodzaj);
            }
            else if (args[a].Equals("-dataOd"))
            {
                dataOd = args[a + 1];
            }
            else if (args[a].Equals("-dataDo"))
            {
                dataDo = args[a + 1];
            }
            else if (args[a].Equals("-offlineMode"))
            {
                int.TryParse(args[a + 1], out offlineMode);
            }
            else if (args[a].Equals("-invFilePath"))
            {
                invFilePath = args[a + 1];
            }
            else if (args[a].Equals("-numerKSeF"))
            {
                numerKSeF = args[a + 1];
            }
        }


        // QR generation and both Latarnia queries need no certificate, key, password or NIP, so
        // they skip the check. Offline QR generation is still checked because it signs with the
        // certificate.
        if (_operation.Equals(KsefOperation.ksefGenQr) || _operation.Equals(KsefOperation.ksefLatarniaStatus) || _operation.Equals(KsefOperation.ksefLatarniaMessages))
        {
            // no validation
        }
        else
        {
            // Every other operation needs crtFile, keyFile, crtPassword and nip. Sending also
            // needs invFile, and status needs invoiceElementReferenceNumber; an unknown operation
            // always fails here. Inputs such as dataOd or numerKSeF are not checked.
            if (crtFile.Equals(string.Empty) || keyFile.Equals(string.Empty) || crtPassword.Equals(string.Empty) || nip.Equals(string.Empty) || (_operation.Equals(KsefOperation.ksefSendInvoice) && invFile.Equals(string.Empty)) || _operation.Equals(KsefOperation.ksefUnknown) || (_operation.Equals(KsefOperation.ksefInvoiceStatus) && invoiceElementReferenceNumber.Equals(string.Empty)))
            {
                Console.WriteLine("Missing input parameters");
                Environment.Exit((int)ExitCode.ecMissingParam);
            }
        }

        KSeF.Client.Extensions.CryptographyConfigInitializer.EnsureInitialized();

        // Passing args also lets the host's default configuration read the same command line.
        var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
            .ConfigureServices((context, services) =>
            {
                services.AddKSeFClient(options =>
                {
                    // Both base URLs come straight from the flags and stay empty when the flags
                    // are absent.
                    options.BaseUrl = ksefUrl;
                    options.BaseQRUrl = ksefQrUrl;
                });
                services.AddCryptographyClient(KSeF.Client.Api.Services.CryptographyServiceWarmupMode.NonBlocking);
            })
            .Build();

        // GetRequiredService throws if a service is not registered; such an exception happens
        // outside the try below and is not reported by this program's handler.
        var ksefClient = host.Services.GetRequiredService<KSeF.Client.Core.Interfaces.Clients.IKSeFClient>();
        var cryptographyService = host.Services.GetRequiredService<KSeF.Client.Core.Interfaces.Services.ICryptographyService>();
        var authorizationClient = host.Services.GetRequiredService<KSeF.Client.Core.Interfaces.Clients.IAuthorizationClient>();

        // The wrapper is created before the try block so that its stageInfo can be shown in the
        // catch, naming the step that failed.
        KsefWrapper wrapper = new KsefWrapper(ksefClient, cryptographyService, authorizationClient);
        try
        {
            if (_operation.Equals(KsefOperation.ksefSendInvoice))
            {
                // Only offlineMode 1 selects offline sending; any other value sends online.
                List<string> errCodes = wrapper.SendInvoice(nip, crtFile, keyFile, crtPassword, timeOutMinutes, invFile, offlineMode == 1);                    
                if (!resultFilePath.Equals(string.Empty))
                {
                    // File.WriteAllLines replaces any existing file, so each run leaves only this
                    // run's lines.
                    File.WriteAllLines(resultFilePath, errCodes, Encoding.GetEncoding(1250));
                }
                for (int a = 0; a < errCodes.Count; a++)
                {
                    Console.WriteLine(errCodes[a]);
                    Console.WriteLine("");
                }
            }
            else if (_operation.Equals(KsefOperation.ksefInvoiceStatus))
            {
                List<string> errCodes = wrapper.InvoiceStatus(nip, crtFile, keyFile, crtPassword, timeOutMinutes, invoiceElementReferenceNumber);                    
                if (!resultFilePath.Equals(string.Empty))
                {
                    File.WriteAllLines(resultFilePath, errCodes, Encoding.GetEncoding(1250));
                }
                for (int a = 0; a < errCodes.Count; a++)
                {
                    Console.WriteLine(errCodes[a]);
                    Console.WriteLine("");
                }
            }                
            else if (_operation.Equals(KsefOperation.ksefGenQr) || _operation.Equals(KsefOperation.ksefGenQrOffline))
            {
                // QR failures are caught here and reported as "QrNotGenerated;" with the message.
                // The run then still reaches the ecOk exit rather than ecException.
                try
                {
                    bool ok = false;

                    if (_operation.Equals(KsefOperation.ksefGenQr))
                    {
                        ok = wrapper.GenQr(genQr, nip, invFile, invKsefNumber, ksefUrl, ksefQrUrl, qrPixels);
                    }
                    else
                    {
                        // The offline variant also receives the certificate, key and password,
                        // which the online variant does not.
                        ok = wrapper.GenQrOffline(genQr, nip, invFile, invKsefNumber, ksefUrl, ksefQrUrl, qrPixels, crtFile, keyFile, crtPassword);
                    }

                    if (ok)
                    {
                        Console.WriteLine("QrGenerated;");
                        Console.WriteLine("");
                    }
                    else
                    {
                        Console.WriteLine("QrNotGenerated;");
                        Console.WriteLine("");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("QrNotGenerated;" + ex.Message + ";");
                    Console.WriteLine("");
                }
            }
            else if (_operation.Equals(KsefOperation.ksefConnectionCheck)) 
            {
                // The list is passed by ref, so whatever it holds when CheckConnection returns or
                // throws is still written and printed. An exception is printed with the stage but
                // does not change the ecOk exit.
                List<string> okCodes = new List<string>();
                
                try
                {                        
                    wrapper.CheckConnection(nip, crtFile, keyFile, crtPassword, timeOutMinutes, ref okCodes);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[" + wrapper.stageInfo + "]" + ex.ToString());
                }

                if (!resultFilePath.Equals(string.Empty))
                {
                    File.WriteAllLines(resultFilePath, okCodes, Encoding.GetEncoding(1250));                        
                }
                
                for (int a = 0; a < okCodes.Count; a++)
                {
                    Console.WriteLine(okCodes[a]);
                    Console.WriteLine("");
                }
                
            }
            else if (_operation.Equals(KsefOperation.ksefGetInvoicesMetadata))
            {
                // rodzaj comes from -rodzajPodmiotu and defaults to 0; the dates are passed as raw
                // strings.
                List<string> okCodes = wrapper.InvoiceMetadata(nip, crtFile, keyFile, crtPassword, timeOutMinutes, dataOd, dataDo, rodzaj, invFilePath);

                if (!resultFilePath.Equals(string.Empty))
                {
                    File.WriteAllLines(resultFilePath, okCodes, Encoding.GetEncoding(1250));                                               
                }
                
                for (int a = 0; a < okCodes.Count; a++)
                {
                    Console.WriteLine(okCodes[a]);
                    Console.WriteLine("");
                }                    
            }
            else if (_operation.Equals(KsefOperation.ksefGetInvoice))
            {
                List<string> okCodes = wrapper.GetInvoice(nip, crtFile, keyFile, crtPassword, timeOutMinutes, invFilePath, numerKSeF);

                if (!resultFilePath.Equals(string.Empty))
                {
                    File.WriteAllLines(resultFilePath, okCodes, Encoding.GetEncoding(1250));
                }

                for (int a = 0; a < okCodes.Count; a++)
                {
                    Console.WriteLine(okCodes[a]);
                    Console.WriteLine("");
                }
            }
            else if (_operation.Equals(KsefOperation.ksefLatarniaStatus) || _operation.Equals(KsefOperation.ksefLatarniaMessages))
            {
                // statusText stays empty for the messages query, which is how the file writer
                // below tells the two Latarnia operations apart.
                string statusText = string.Empty;
                List<Message> outMessages = null;
                // The Latarnia client reuses the -ksefUrl value as its base address.
                var latarniaClient = new KsefLatarniaClient(ksefUrl);

                if (_operation.Equals(KsefOperation.ksefLatarniaMessages))
                {                        
                    outMessages = latarniaClient.GetMessages();                        
                }
                else if (_operation.Equals(KsefOperation.ksefLatarniaStatus))
                {
                    var status = latarniaClient.GetStatus();
                    statusText = status.Status.ToString();
                    outMessages = status.Messages;
                }

                // Latarnia results go only to the result file; without -resultFilePath nothing is
                // printed and only the exit code shows the outcome.
                if (!resultFilePath.Equals(string.Empty))
                {
                    List<string> outLines = new List<string>();

                    if(statusText != string.Empty)
                    {
                        // The status key is written exactly as it stands, and readers of the file
                        // must match it.
                        outLines.Add("STAATUS=" + statusText);
                    }

                    // Each message yields ten key=value lines. A status with two messages
                    // therefore produces 1 + 2 × 10 = 21 lines.
                    for (int a = 0; a < outMessages.Count; a++)
                    {
                        outLines.Add("Id=" + outMessages[a].Id);
                        outLines.Add($"EventId={outMessages[a].EventId}");
                        outLines.Add($"Category={outMessages[a].Category}");
                        outLines.Add($"Type={outMessages[a].Type}");
                        outLines.Add("Title=" + outMessages[a].Title);
                        outLines.Add("Text=" + outMessages[a].Text);
                        outLines.Add($"Start={outMessages[a].Start}");
                        outLines.Add($"End={outMessages[a].End}");
                        outLines.Add($"Version={outMessages[a].Version}");
                        outLines.Add($"Published={outMessages[a].Published}");
                    }

                    // No encoding is given here, so this file is written as UTF-8, unlike the code
                    // page 1250 files of the other operations.
                    File.WriteAllLines(resultFilePath, outLines);
                }
            }

            // Every branch that completes without an escaping exception ends here with ecOk,
            // including those that printed an error text.
            Environment.Exit((int)ExitCode.ecOk);
        }
        catch (Exception ex)
        {
            // An exception from a wrapper call, file writing or an HTTP request ends here with the
            // stage in brackets, the full exception text, and exit code ecException.
            Console.WriteLine("[" + wrapper.stageInfo + "]" + ex.ToString());
            Environment.Exit((int)ExitCode.ecException);
        }
    }    
}

namespace KsefClient20
{
    /// <summary>
    /// Holds a count beside a list of metadata rows. The constructor creates the list so it is
    /// never null after construction. Count is set independently and is not derived from the list
    /// length.
    /// </summary>
    public class InvMetadataResult
    {
        public InvMetadataResult()
        {
            InvMetada = new List<InvMetadaRow>();
        }

        public int Count { get; set; }

        public List<InvMetadaRow> InvMetada { get; set; }
    }
    /// <summary>
    /// One flat metadata row per invoice: KSeF and invoice numbers, issue and acceptance times,
    /// type, net, gross and VAT amounts, currency code, and the library's seller and buyer models.
    /// </summary>
    public class InvMetadaRow
    {
        public string NumerKSeF { get; set; }
        public string Numer { get; set; }
        public DateTimeOffset DataWystawienia { get; set; }
        public DateTimeOffset DataPrzyjeciaDoKsef { get; set; }
        public string Typ { get; set; }
        public decimal WartoscNetto { get; set; }
        public decimal WartoscBrutto { get; set; }
        public decimal WartoscVat { get; set; }
        public string KodWluty { get; set; }
        public KSeF.Client.Core.Models.Invoices.Seller DaneSprzedawcy { get; set; }
        public KSeF.Client.Core.Models.Invoices.Buyer DaneNabywcy { get; set; }
    }

    /// <summary>
    /// Makes synchronous JSON GET requests against a base address. Each instance creates its own
    /// HttpClient.
    /// </summary>
    public class KsefLatarniaClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public KsefLatarniaClient(string baseUrl)
        {
            _httpClient = new HttpClient();
            // Trimming trailing slashes keeps the joined paths single-slashed: a base ending in
            // "/" plus "/status" gives one slash, not two. baseUrl must not be null, or TrimEnd
            // throws.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public List<Message> GetMessages()
        {
            // The async calls are blocked on with GetAwaiter().GetResult().
            // EnsureSuccessStatusCode throws HttpRequestException for a non-success status, which
            // Main's outer catch reports.
            var response = _httpClient.GetAsync($"{_baseUrl}/messages").GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var data = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The JSON array is mapped to Message objects using the case-insensitive options
            // below.
            return JsonSerializer.Deserialize<List<Message>>(data, JsonOptions());
        }

        public StatusLatarnia GetStatus()
        {
            var response = _httpClient.GetAsync($"{_baseUrl}/status").GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var data = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Uses the same request and deserialization pattern as GetMessages, but maps a single
            // status object.
            return JsonSerializer.Deserialize<StatusLatarnia>(data, JsonOptions());
        }
        
        /// <summary>
        /// A new options object is built on each call. Case-insensitive matching lets camelCase
        /// JSON names fill the PascalCase properties.
        /// </summary>
        private JsonSerializerOptions JsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
        }
    }
}
