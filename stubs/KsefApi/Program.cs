// Stand-in for the KSeF 2.0 servers, which can't be had here. It keeps everything in memory: the
// contexts it knows, the service status and the notices come from data.json beside it, and its RSA
// key pair is made at start. Sign-in is a plain stand-in: a signed request whose XML signature
// verifies, whose challenge it issued and whose context NIP it knows is accepted, and the tokens
// are random strings that it keeps. The settings in data.json (the access tokens' lifetime, the
// cap of an export package, the seconds that exports and batch sessions take) can be given on the
// command line too, e.g. --accessTokenLifetimeSeconds 2. Start it with
//   dotnet KsefApi.dll --urls http://127.0.0.1:5090
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

KSeF.Client.Extensions.CryptographyConfigInitializer.EnsureInitialized();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
var contexts = data["contexts"]!.AsArray().ToDictionary(c => (string)c!["nip"], c => c!["permissions"]!.AsArray().Select(p => (string)p).ToList());
var rsa = RSA.Create(2048);
var challenges = new HashSet<string>();
var operations = new Dictionary<string, Operation>();
var accessTokens = new Dictionary<string, (string Nip, DateTimeOffset ValidUntil)>();
var refreshTokens = new Dictionary<string, string>();
var sessions = new Dictionary<string, Session>();
var invoices = new List<Invoice>();
var exports = new Dictionary<string, Export>();
var gate = new SemaphoreSlim(1);

var app = WebApplication.CreateBuilder(args).Build();
int Setting(string name) => int.Parse(app.Configuration[name] ?? data[name]!.ToString());
var tokenLifetime = TimeSpan.FromSeconds(Setting("accessTokenLifetimeSeconds"));
app.Use(async (ctx, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });

app.MapGet("/status", () => Results.Json(new { status = (string)data["status"], messages = data["messages"] }));
app.MapGet("/messages", () => Results.Json(data["messages"]));
app.MapGet("/v2/security/public-key", () => Results.Json(new { publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem() }));

app.MapPost("/v2/auth/challenge", () =>
{
    var challenge = $"{DateTime.UtcNow:yyyyMMdd}-CR-{Convert.ToHexString(RandomNumberGenerator.GetBytes(15))}";
    challenges.Add(challenge);
    return Results.Json(new { challenge, timestamp = DateTimeOffset.UtcNow });
});

app.MapPost("/v2/auth/xades-signature", async (HttpRequest r) =>
{
    var op = new Operation { Reference = NewReference("AU"), AuthToken = NewToken() };
    try
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(await new StreamReader(r.Body).ReadToEndAsync());
        var signed = new SignedXml(doc);
        signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        var challenge = doc.DocumentElement!.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Challenge")?.InnerText;
        op.Nip = doc.DocumentElement.GetElementsByTagName("Nip", doc.DocumentElement.NamespaceURI).OfType<XmlElement>().FirstOrDefault()?.InnerText;
        (op.Code, op.Description) = !signed.CheckSignature() ? (460, "Nieprawidłowy podpis")
            : !challenges.Remove(challenge ?? "") ? (450, "Nieznane lub użyte wyzwanie")
            : !contexts.ContainsKey(op.Nip ?? "") ? (410, $"Nieznany kontekst NIP {op.Nip}")
            : (200, "Uwierzytelnianie zakończone sukcesem");
    }
    catch (Exception ex)
    {
        (op.Code, op.Description) = (460, "Nieprawidłowy podpis: " + ex.Message);
    }
    operations[op.Reference] = op;
    return Results.Json(new { referenceNumber = op.Reference, authenticationToken = new { token = op.AuthToken, validUntil = DateTimeOffset.UtcNow.AddMinutes(10) } }, statusCode: 202);
});

app.MapGet("/v2/auth/{reference}", (HttpRequest r, string reference) =>
    operations.TryGetValue(reference, out var op) && Bearer(r) == op.AuthToken
        ? Results.Json(new { status = new { code = op.Code, description = op.Description } })
        : Error(401, "Nieprawidłowy token uwierzytelniania"));

app.MapPost("/v2/auth/token/redeem", (HttpRequest r) =>
{
    var op = operations.Values.FirstOrDefault(o => o.AuthToken == Bearer(r));
    if (op == null || op.Code != 200 || op.Redeemed) return Error(400, "Uwierzytelnianie nie zakończyło się sukcesem lub tokeny zostały już pobrane");
    op.Redeemed = true;
    var refresh = NewToken();
    refreshTokens[refresh] = op.Nip;
    return Results.Json(new { accessToken = NewAccessToken(op.Nip), refreshToken = new { token = refresh, validUntil = DateTimeOffset.UtcNow.AddDays(7) } });
});

app.MapPost("/v2/sessions/online", async (HttpRequest r) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (Refused(nip, "InvoiceWrite") is IResult refused) return refused;
    var session = OpenSession("SO", nip, await ReadJson(r));
    return Results.Json(new { referenceNumber = session.Reference, validUntil = DateTimeOffset.UtcNow.AddHours(12) }, statusCode: 201);
});

app.MapPost("/v2/sessions/online/{reference}/invoices", async (HttpRequest r, string reference) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (!sessions.TryGetValue(reference, out var session) || session.Nip != nip || !session.Open) return Error(400, $"Sesja {reference} nie jest otwarta");
    var body = await ReadJson(r);
    var invoice = Accept(nip, session.Decrypt(Convert.FromBase64String((string)body["encryptedInvoiceContent"])), (string)body["invoiceHash"]);
    invoice.Offline = (bool?)body["offlineMode"] == true;
    session.Invoices.Add(invoice);
    return Results.Json(new { referenceNumber = invoice.Reference }, statusCode: 202);
});

app.MapGet("/v2/sessions/{reference}", (HttpRequest r, string reference) => WithSession(r, reference, s =>
    Results.Json(new { status = s.Open ? new { code = 100, description = "Sesja otwarta" }
        : DateTimeOffset.UtcNow < s.ProcessedAt ? new { code = 150, description = "Trwa przetwarzanie" } : new { code = 200, description = "Sesja przetworzona" } })));

app.MapGet("/v2/sessions/{reference}/invoices", (HttpRequest r, string reference) => WithSession(r, reference, s => SessionInvoices(s.Invoices)));
app.MapGet("/v2/sessions/{reference}/invoices/failed", (HttpRequest r, string reference) => WithSession(r, reference, s => SessionInvoices(s.Invoices.Where(i => i.Code >= 400))));
app.MapPost("/v2/sessions/online/{reference}/close", (HttpRequest r, string reference) => WithSession(r, reference, s => { s.Open = false; return Results.NoContent(); }));

app.MapPost("/v2/invoices/query/metadata", async (HttpRequest r, int pageOffset, int pageSize) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (Refused(nip, "InvoiceRead") is IResult refused) return refused;
    var found = Find(nip, await ReadJson(r)).ToList();
    return Results.Json(new { hasMore = found.Count > (pageOffset + 1) * pageSize, invoices = found.Skip(pageOffset * pageSize).Take(pageSize).Select(Summary) });
});

app.MapGet("/v2/invoices/ksef/{ksefNumber}", (HttpRequest r, string ksefNumber) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (Refused(nip, "InvoiceRead") is IResult refused) return refused;
    var invoice = invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && (i.SellerNip == nip || i.BuyerNip == nip));
    return invoice == null ? Error(404, $"Nie znaleziono faktury {ksefNumber}") : Results.Bytes(invoice.Content, "application/xml");
});

app.MapPost("/v2/auth/token/refresh", (HttpRequest r) =>
    refreshTokens.TryGetValue(Bearer(r) ?? "", out var nip) ? Results.Json(new { accessToken = NewAccessToken(nip) }) : Error(401, "Nieprawidłowy token odświeżania"));

app.MapGet("/v2/permissions", (HttpRequest r) => Nip(r) is string nip ? Results.Json(new { permissions = contexts[nip] }) : TokenError(r));

app.MapPost("/v2/sessions/batch", async (HttpRequest r) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (Refused(nip, "InvoiceWrite") is IResult refused) return refused;
    var body = await ReadJson(r);
    var session = OpenSession("SB", nip, body);
    session.Batch = body;
    return Results.Json(new
    {
        referenceNumber = session.Reference,
        partUploadRequests = body["batchFile"]!["fileParts"]!.AsArray().Select(p => new { ordinalNumber = (int)p!["ordinalNumber"], method = "PUT", url = $"{r.Scheme}://{r.Host}/v2/upload/{session.Reference}/{(int)p["ordinalNumber"]}" })
    }, statusCode: 201);
});

app.MapPut("/v2/upload/{reference}/{part:int}", async (HttpRequest r, string reference, int part) =>
{
    if (!sessions.TryGetValue(reference, out var session) || session.Batch == null || !session.Open) return Error(400, $"Sesja {reference} nie przyjmuje części");
    var content = new MemoryStream();
    await r.Body.CopyToAsync(content);
    session.Parts[part] = content.ToArray();
    return Results.Created();
});

// Closing a batch session decrypts its parts and reads each invoice of the zip; the session is
// processed batchProcessingSeconds later.
app.MapPost("/v2/sessions/batch/{reference}/close", (HttpRequest r, string reference) => WithSession(r, reference, s =>
{
    var zip = s.Decrypt(s.Parts.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray());
    if (Convert.ToBase64String(SHA256.HashData(zip)) != (string)s.Batch["batchFile"]!["fileHash"]) return Error(400, "Skrót paczki nie zgadza się z jej treścią");
    using var archive = new ZipArchive(new MemoryStream(zip));
    foreach (var entry in archive.Entries)
    {
        var content = new MemoryStream();
        entry.Open().CopyTo(content);
        var invoice = Accept(s.Nip, content.ToArray(), null);
        invoice.FileName = entry.FullName;
        invoice.Offline = (bool?)s.Batch["offlineMode"] == true;
        s.Invoices.Add(invoice);
    }
    s.Open = false;
    s.ProcessedAt = DateTimeOffset.UtcNow.AddSeconds(Setting("batchProcessingSeconds"));
    return Results.NoContent();
}));

// An export holds, in one encrypted zip, up to exportPackageCap invoices in the order of their
// permanent storage, with _metadata.json; it is ready exportProcessingSeconds later.
app.MapPost("/v2/invoices/exports", async (HttpRequest r) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (Refused(nip, "InvoiceRead") is IResult refused) return refused;
    var body = await ReadJson(r);
    var found = Find(nip, body["filters"]!).OrderBy(i => i.InvoicingDate).ToList();
    var package = found.Take(Setting("exportPackageCap")).ToList();
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
    {
        foreach (var invoice in package)
            using (var stream = archive.CreateEntry(invoice.KsefNumber + ".xml").Open()) stream.Write(invoice.Content);
        using (var stream = archive.CreateEntry("_metadata.json").Open()) JsonSerializer.Serialize(stream, new { invoices = package.Select(Summary) });
    }
    using var aes = Aes.Create();
    aes.Key = SymmetricKey(body["encryption"]!);
    var export = new Export
    {
        Reference = NewReference("EX"), Nip = nip, ReadyAt = DateTimeOffset.UtcNow.AddSeconds(Setting("exportProcessingSeconds")), Count = package.Count,
        Truncated = found.Count > package.Count, LastDate = package.LastOrDefault()?.InvoicingDate,
        Content = aes.EncryptCbc(zip.ToArray(), Convert.FromBase64String((string)body["encryption"]!["initializationVector"]))
    };
    exports[export.Reference] = export;
    return Results.Json(new { referenceNumber = export.Reference }, statusCode: 201);
});

app.MapGet("/v2/invoices/exports/{reference}", (HttpRequest r, string reference) =>
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    if (!exports.TryGetValue(reference, out var e) || e.Nip != nip) return Error(404, $"Nie znaleziono eksportu {reference}");
    if (DateTimeOffset.UtcNow < e.ReadyAt) return Results.Json(new { status = new { code = 100, description = "Eksport w toku" } });
    return Results.Json(new
    {
        status = new { code = 200, description = "Eksport zakończony" },
        package = new { invoiceCount = e.Count, isTruncated = e.Truncated, lastPermanentStorageDate = e.LastDate, parts = new[] { new { ordinalNumber = 1, method = "GET", url = $"{r.Scheme}://{r.Host}/v2/download/{reference}/1" } } }
    });
});

app.MapGet("/v2/download/{reference}/1", (string reference) => exports.TryGetValue(reference, out var e) ? Results.Bytes(e.Content) : Error(404, $"Nie znaleziono eksportu {reference}"));

app.Run();

static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
static string NewReference(string kind) => $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}";
static string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h.Substring(7) : null;

static async Task<JsonNode> ReadJson(HttpRequest r) => JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync())!;

// The AES key that the client wrapped with RSA-OAEP under the stand-in's public key.
byte[] SymmetricKey(JsonNode encryption) => rsa.Decrypt(Convert.FromBase64String((string)encryption["encryptedSymmetricKey"]), RSAEncryptionPadding.OaepSHA256);

Session OpenSession(string kind, string nip, JsonNode body)
{
    var session = new Session
    {
        Reference = NewReference(kind), Nip = nip, Key = SymmetricKey(body["encryption"]!),
        Iv = Convert.FromBase64String((string)body["encryption"]!["initializationVector"])
    };
    sessions[session.Reference] = session;
    return session;
}

object NewAccessToken(string nip)
{
    var token = NewToken();
    accessTokens[token] = (nip, DateTimeOffset.UtcNow + tokenLifetime);
    return new { token, validUntil = accessTokens[token].ValidUntil };
}

// The context NIP of a valid access token, or null.
string Nip(HttpRequest r) => accessTokens.TryGetValue(Bearer(r) ?? "", out var t) && t.ValidUntil > DateTimeOffset.UtcNow ? t.Nip : null;

// A call that needs a permission that the context lacks in data.json.
IResult Refused(string nip, string permission) => contexts[nip].Contains(permission) ? null : Error(403, $"Brak uprawnienia {permission} w kontekście NIP {nip}");

IResult TokenError(HttpRequest r) => Error(401, accessTokens.ContainsKey(Bearer(r) ?? "") ? "Token dostępu wygasł" : "Nieprawidłowy token dostępu");

IResult WithSession(HttpRequest r, string reference, Func<Session, IResult> handler)
{
    var nip = Nip(r);
    if (nip == null) return TokenError(r);
    return sessions.TryGetValue(reference, out var s) && s.Nip == nip ? handler(s) : Error(404, $"Nie znaleziono sesji {reference}");
}

// The stored invoices of the context as seller (Subject1) or buyer (Subject2), by the date range's
// issue or permanent storage date.
IEnumerable<Invoice> Find(string nip, JsonNode filters)
{
    var subject = (string)filters["subjectType"];
    var range = filters["dateRange"]!;
    DateTimeOffset from = DateTimeOffset.Parse((string)range["from"], CultureInfo.InvariantCulture), to = DateTimeOffset.Parse((string)range["to"], CultureInfo.InvariantCulture);
    bool byIssue = (string)range["dateType"] == "Issue";
    return invoices.Where(i => i.Code == 200 && (subject == "Subject1" ? i.SellerNip == nip : subject == "Subject2" && i.BuyerNip == nip)
        && (byIssue ? i.IssueDate.Date >= from.Date && i.IssueDate.Date <= to.Date : i.InvoicingDate >= from && i.InvoicingDate <= to));
}

static object Summary(Invoice i) => new
{
    ksefNumber = i.KsefNumber, invoiceNumber = i.Number, issueDate = i.IssueDate, invoicingDate = i.InvoicingDate,
    seller = new { nip = i.SellerNip, name = i.SellerName }, buyer = new { nip = i.BuyerNip, name = i.BuyerName },
    netAmount = i.Net, vatAmount = i.Vat, grossAmount = i.Gross, currency = i.Currency, invoiceType = i.Type
};

IResult SessionInvoices(IEnumerable<Invoice> list) => Results.Json(new
{
    invoices = list.Select(i => new
    {
        referenceNumber = i.Reference, invoiceFileName = i.FileName, invoiceNumber = i.Number, ksefNumber = i.KsefNumber, invoicingDate = i.InvoicingDate,
        status = new { code = i.Code, description = i.Description }
    })
});

// Reads an invoice by local names and stores it when the seller is the signed-in context;
// otherwise it is failed with a code of 400 or more.
Invoice Accept(string nip, byte[] content, string hash)
{
    var invoice = new Invoice { Reference = NewReference("EE"), Content = content, InvoicingDate = DateTimeOffset.UtcNow };
    try
    {
        if (hash != null && Convert.ToBase64String(SHA256.HashData(content)) != hash) throw new InvalidDataException("Skrót faktury nie zgadza się z jej treścią");
        var xml = XDocument.Load(new MemoryStream(content));
        string Value(XElement scope, string name) => scope?.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        decimal Amount(string name) => decimal.Parse(Value(xml.Root, name) ?? "0", CultureInfo.InvariantCulture);
        var seller = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Podmiot1");
        var buyer = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Podmiot2");
        invoice.SellerNip = Value(seller, "NIP");
        invoice.SellerName = Value(seller, "Nazwa");
        invoice.BuyerNip = Value(buyer, "NIP");
        invoice.BuyerName = Value(buyer, "Nazwa");
        invoice.IssueDate = DateTime.ParseExact(Value(xml.Root, "P_1"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
        invoice.Number = Value(xml.Root, "P_2");
        invoice.Net = Amount("P_13_1");
        invoice.Vat = Amount("P_14_1");
        invoice.Gross = Amount("P_15");
        invoice.Currency = Value(xml.Root, "KodWaluty");
        var type = Value(xml.Root, "RodzajFaktury") ?? "VAT";
        if (!new[] { "VAT", "KOR", "ZAL", "ROZ", "UPR", "KOR_ZAL", "KOR_ROZ" }.Contains(type)) throw new InvalidDataException($"Nieznany rodzaj faktury {type}");
        invoice.Type = type.Length > 1 ? type.Substring(0, 1) + type.Substring(1).ToLowerInvariant().Replace("_", "") : type;
        if (invoice.SellerNip != nip) throw new InvalidDataException($"NIP sprzedawcy {invoice.SellerNip} nie jest NIP-em kontekstu {nip}");
        invoice.Code = 200;
        invoice.Description = "Sukces";
        invoice.KsefNumber = KsefNumber(invoice.SellerNip);
        invoices.Add(invoice);
    }
    catch (Exception ex)
    {
        invoice.Code = 450;
        invoice.Description = "Błąd weryfikacji semantyki dokumentu faktury: " + ex.Message;
    }
    return invoice;
}

// NIP-YYYYMMDD-, 12 hex digits, a dash and the CRC-8 (polynomial 0x07) of what comes before it.
static string KsefNumber(string nip)
{
    var number = $"{nip}-{DateTime.UtcNow:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(6))}";
    byte crc = 0;
    foreach (var b in System.Text.Encoding.ASCII.GetBytes(number))
    {
        crc ^= b;
        for (int i = 0; i < 8; i++) crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
    }
    return $"{number}-{crc:X2}";
}

class Operation
{
    public string Reference, AuthToken, Nip, Description;
    public int Code;
    public bool Redeemed;
}

class Session
{
    public string Reference, Nip;
    public byte[] Key, Iv;
    public bool Open = true;
    public List<Invoice> Invoices = new();
    public JsonNode Batch;
    public Dictionary<int, byte[]> Parts = new();
    public DateTimeOffset ProcessedAt;

    public byte[] Decrypt(byte[] content)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        return aes.DecryptCbc(content, Iv);
    }
}

class Export
{
    public string Reference, Nip;
    public byte[] Content;
    public int Count;
    public bool Truncated;
    public DateTimeOffset ReadyAt;
    public DateTimeOffset? LastDate;
}

class Invoice
{
    public string Reference, FileName, KsefNumber, Number, SellerNip, SellerName, BuyerNip, BuyerName, Currency, Type, Description;
    public byte[] Content;
    public int Code;
    public bool Offline;
    public DateTime IssueDate;
    public DateTimeOffset InvoicingDate;
    public decimal Net, Vat, Gross;
}
