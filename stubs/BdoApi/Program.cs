// Stand-in for the waste register's (BDO) REST API, which can't be had here. It keeps everything
// in memory, seeded from data.json beside it, and serves the endpoints that BDOService's
// BdoApiClient calls, with the shapes its types read. Start it with
//   dotnet BdoApi.dll --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), options)!.AsObject();
var accounts = data["accounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
var companies = data["companies"]!.AsArray().Select(c => c!.AsObject()).ToList();
var wasteCodes = data["wasteCodes"]!.AsArray();
var wasteProcesses = data["wasteProcesses"]!.AsArray();
var kinds = new[] { "KeoGenerated", "KeoExcavated", "KeoCollected", "KeoTreated", "KeoForwarded" };
var pageNames = new Dictionary<string, string> { ["KeoGenerated"] = "generatedKeos", ["KeoExcavated"] = "excavatedKeos", ["KeoCollected"] = "collectedKeos", ["KeoTreated"] = "treatedKeos", ["KeoForwarded"] = "forwardedForwardedKeos" };
var keoCards = new List<JsonObject>();
var entries = new Dictionary<string, Dictionary<string, List<JsonObject>>>();
foreach (var card in data["keoCards"]!.AsArray().Select(c => c!.AsObject()))
{
    keoCards.Add(card);
    // Seeded entries are filler. Each card gets as many entries of each kind as its "entries"
    // object gives, or none when the count is missing or not a number. Each entry has an id built
    // as keoId-kind-index, a mass of 1 and a fixed collection way.
    entries[S(card, "keoId")] = kinds.ToDictionary(k => k, k => Enumerable.Range(1, int.TryParse(S(card["entries"]?.AsObject(), k), out var n) ? n : 0)
        .Select(i => new JsonObject { [IdName(k)] = $"{S(card, "keoId")}-{k}-{i}", ["collectedMass"] = 1, ["collectionWay"] = "NOT_OBLIGATED_WASTE_HOLDER" }).ToList());
}
foreach (var company in companies)
    foreach (var eup in company.Eups()) { eup["companyId"] = S(company, "companyId"); eup["isActive"] = true; }
var keoNumber = keoCards.Count;
var kpoCards = new Dictionary<string, JsonObject>();
var tokens = new Dictionary<string, string>();
var gate = new SemaphoreSlim(1);

var app = WebApplication.CreateBuilder(args).Build();
// BdoApiClient joins some paths with a leading slash and some without, so "//" is taken as "/".
app.Use((ctx, next) => { ctx.Request.Path = new PathString(Regex.Replace(ctx.Request.Path.Value ?? "/", "/{2,}", "/")); return next(); });
app.UseRouting();
app.Use(async (ctx, next) => { await gate.WaitAsync(); try { await next(); } finally { gate.Release(); } });

const string V1 = "/WasteRegister/v1";
const string Kpo = "/WasteRegister/WasteTransferCard/v1/Kpo";
const string Keo = "/WasteRegister/WasteRecordCard/v1/Keo";

app.MapPost(V1 + "/Auth/getEupList", async (HttpRequest r) =>
{
    var b = await Body(r);
    var account = Account(b);
    if (account == null) return Error(401, "Nieprawidłowy client_id lub client_secret");
    var page = b["paginationParameters"]?["page"];
    return Results.Json(Page(CompanyOf(S(account, "companyId")).Eups(), Int(page?["index"]), Int(page?["size"])));
});

app.MapPost(V1 + "/Auth/generateEupAccessToken", async (HttpRequest r) =>
{
    var b = await Body(r);
    var account = Account(b);
    if (account == null) return Error(401, "Nieprawidłowy client_id lub client_secret");
    var eupId = S(b, "eupId");
    if (!CompanyOf(S(account, "companyId")).Eups().Any(e => S(e, "eupId") == eupId)) return Error(403, $"Miejsce prowadzenia działalności {eupId} nie należy do podmiotu");
    // Tokens here are random GUIDs kept only in memory, and they never expire even though 3600
    // seconds is reported. A real bearer token stops being accepted after its stated lifetime.
    // Every token is also lost when the process stops.
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = eupId;
    return Results.Json(new { AccessToken = token, TokenType = "Bearer", ExpiresIn = 3600 });
});

app.MapGet(V1 + "/Search/searchcompany", (HttpRequest r, string query) => Authorized(r, eup =>
    Results.Json(companies.Where(c => S(c, "nip").Contains(query ?? "") || S(c, "name").Contains(query ?? "", StringComparison.OrdinalIgnoreCase))
        .Select(c => Without(c, "eups")))));

app.MapGet(V1 + "/Search/geteupsbycompanyid", (HttpRequest r, string companyID) => Authorized(r, eup =>
{
    var company = CompanyOf(companyID);
    if (company == null) return Error(404, $"Nie znaleziono podmiotu {companyID}");
    return Results.Json(company.Eups().Select(e => new
    {
        eupId = S(e, "eupId"), companyId = companyID, registrationNumber = S(company, "registrationNumber"), name = S(e, "name"),
        address = $"{S(e, "locality")}, ul. {S(e, "street")}", buildingNumber = S(e, "buildingNumber"), localNumber = S(e, "localNumber"),
        postalCode = S(e, "postalCode"), teryt = S(e, "teryt")
    }));
}));

app.MapGet(V1 + "/WasteCode", (HttpRequest r) => Authorized(r, eup => Results.Json(wasteCodes)));
app.MapGet(V1 + "/WasteProcess", (HttpRequest r) => Authorized(r, eup => Results.Json(wasteProcesses)));

app.MapPost(Kpo + "/create/plannedcard", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var error = KpoError(b);
        if (error != null) return Error(400, error);
        b["kpoId"] = Guid.NewGuid().ToString();
        b["cardNumber"] = $"KPO/{kpoCards.Count + 1}/{DateTime.Now.Year}";
        b["senderEupId"] = eup;
        b["cardStatus"] = "PLANNED";
        kpoCards[S(b, "kpoId")] = b;
        return Results.Json(b, statusCode: 201);
    });
});

app.MapPut(Kpo + "/update/plannedcard", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        if (!kpoCards.TryGetValue(S(b, "kpoId"), out var card) || S(card, "senderEupId") != eup) return Error(404, $"Nie znaleziono karty KPO {S(b, "kpoId")}");
        var error = KpoError(b);
        if (error != null) return Error(400, error);
        foreach (var p in b.ToList()) card[p.Key] = p.Value?.DeepClone();
        return Results.Json(card);
    });
});

app.MapDelete(Kpo + "/delete", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        if (!kpoCards.TryGetValue(S(b, "kpoId"), out var card) || S(card, "senderEupId") != eup) return Error(404, $"Nie znaleziono karty KPO {S(b, "kpoId")}");
        kpoCards.Remove(S(b, "kpoId"));
        return Results.NoContent();
    });
});

app.MapPost(Keo + "/create", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        if (WasteCode(S(b, "WasteCodeId")) == null) return Error(400, $"Nieznany kod odpadu {S(b, "WasteCodeId")}");
        var year = DateTime.Now.Year;
        var card = new JsonObject { ["keoId"] = Guid.NewGuid().ToString(), ["eupId"] = eup, ["year"] = year, ["cardNumber"] = $"{++keoNumber}/{year}/KEO" };
        CopyKeo(b, card);
        keoCards.Add(card);
        entries[S(card, "keoId")] = kinds.ToDictionary(k => k, k => new List<JsonObject>());
        return Results.Json(KeoDto(card), statusCode: 201);
    });
});

app.MapPut(Keo + "/update", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var card = KeoCard(S(b, "KeoId"), eup);
        if (card == null) return Error(404, $"Nie znaleziono karty KEO {S(b, "KeoId")}");
        if (WasteCode(S(b, "WasteCodeId")) == null) return Error(400, $"Nieznany kod odpadu {S(b, "WasteCodeId")}");
        CopyKeo(b, card);
        return Results.Json(KeoDto(card));
    });
});

app.MapPost(Keo + "/search", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var found = keoCards.Where(c => S(c, "eupId") == eup
            && (Int(b["Year"]) == 0 || Int(b["Year"]) == Int(c["year"]))
            && (string.IsNullOrEmpty(S(b, "WasteCode")) || S(b, "WasteCode") == S(WasteCode(S(c, "wasteCodeId")), "code"))
            && (string.IsNullOrEmpty(S(b, "CardNumber")) || S(b, "CardNumber") == S(c, "cardNumber")))
            .Select(c => new JsonObject
            {
                ["keoId"] = S(c, "keoId"), ["year"] = Int(c["year"]), ["cardNumber"] = S(c, "cardNumber"), ["wasteCode"] = S(WasteCode(S(c, "wasteCodeId")), "code"),
                ["createdByUser"] = "Użytkownik testowy", ["canBeDeleted"] = CanBeDeleted(c), ["wasteCodeExtended"] = false, ["hazardousWasteReclassification"] = false
            }).ToList();
        var page = b["PaginationParameters"]?["Page"];
        return Results.Json(Page(found, Int(page?["Index"]), Int(page?["Size"])));
    });
});

app.MapGet(Keo + "/card", (HttpRequest r, string keoId) => Authorized(r, eup =>
{
    var card = KeoCard(keoId, eup);
    return card == null ? Error(404, $"Nie znaleziono karty KEO {keoId}") : Results.Json(KeoDto(card));
}));

app.MapDelete(Keo + "/delete", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var card = KeoCard(S(b, "KeoId"), eup);
        if (card == null) return Error(404, $"Nie znaleziono karty KEO {S(b, "KeoId")}");
        if (!CanBeDeleted(card)) return Error(400, $"Karta KEO {S(b, "KeoId")} ma wpisy");
        keoCards.Remove(card);
        return Results.NoContent();
    });
});

app.MapPost(Keo + "/{kind}/search", async (HttpRequest r, string kind) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var card = KeoCard(S(b, "KeoId"), eup);
        if (card == null || !kinds.Contains(kind)) return Error(404, $"Nie znaleziono karty KEO {S(b, "KeoId")}");
        var page = b["PaginationParameters"]?["Page"];
        return Results.Json(new JsonObject { ["keoDto"] = KeoDto(card), [pageNames[kind]] = Page(entries[S(card, "keoId")][kind], Int(page?["Index"]), Int(page?["Size"])) });
    });
});

app.MapDelete(Keo + "/{kind}/delete", async (HttpRequest r, string kind) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var id = kinds.Contains(kind) ? S(b, IdName(kind)) : null;
        var card = keoCards.FirstOrDefault(c => S(c, "eupId") == eup && entries[S(c, "keoId")][kind].Any(e => S(e, IdName(kind)) == id));
        if (card == null) return Error(404, $"Nie znaleziono wpisu {id}");
        if (card["locked"]?.GetValue<bool>() == true) return Error(400, $"Wpis {id} nie może być usunięty");
        entries[S(card, "keoId")][kind].RemoveAll(e => S(e, IdName(kind)) == id);
        return Results.NoContent();
    });
});

app.MapPost(Keo + "/KeoCollected/create", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var card = KeoCard(S(b, "KeoId"), eup);
        if (card == null) return Error(404, $"Nie znaleziono karty KEO {S(b, "KeoId")}");
        var entry = Collected(b, Guid.NewGuid().ToString());
        entries[S(card, "keoId")]["KeoCollected"].Add(entry);
        return Results.Json(entry, statusCode: 201);
    });
});

app.MapPut(Keo + "/KeoCollected/update", async (HttpRequest r) =>
{
    var b = await Body(r);
    return Authorized(r, eup =>
    {
        var card = KeoCard(S(b, "KeoId"), eup);
        var list = card == null ? null : entries[S(card, "keoId")]["KeoCollected"];
        var i = list?.FindIndex(e => S(e, "keoCollectedId") == S(b, "KeoCollectedId")) ?? -1;
        if (i < 0) return Error(404, $"Nie znaleziono wpisu {S(b, "KeoCollectedId")}");
        list![i] = Collected(b, S(b, "KeoCollectedId"));
        return Results.Json(list[i]);
    });
});

app.Run();

static string S(JsonObject? o, string name) => o?[name] is JsonNode n ? n.ToString() : null;
static int Int(JsonNode? n) => int.TryParse(n?.ToString(), out var i) ? i : 0;
static string IdName(string kind) => char.ToLower(kind[0]) + kind.Substring(1) + "Id";
static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
static JsonObject Without(JsonObject o, string name) { var c = o.DeepClone().AsObject(); c.Remove(name); return c; }

async Task<JsonObject> Body(HttpRequest r)
{
    var text = await new StreamReader(r.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject(options) : JsonNode.Parse(text, options)!.AsObject();
}

JsonObject Account(JsonObject b) => accounts.FirstOrDefault(a => S(a, "client_id") == S(b, "client_id") && S(a, "client_secret") == S(b, "client_secret"));

JsonObject CompanyOf(string id) => companies.FirstOrDefault(c => S(c, "companyId") == id);

JsonObject WasteCode(string id) => wasteCodes.Select(w => w!.AsObject()).FirstOrDefault(w => S(w, "wasteCodeId") == id);

JsonObject KeoCard(string id, string eup) => keoCards.FirstOrDefault(c => S(c, "keoId") == id && S(c, "eupId") == eup);

bool CanBeDeleted(JsonObject card) => entries[S(card, "keoId")].Values.All(l => l.Count == 0);

IResult Authorized(HttpRequest r, Func<string, IResult> handler)
{
    var header = r.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var eup) ? handler(eup) : Error(401, "Brak lub nieważny token");
}

string KpoError(JsonObject b)
{
    var receiver = CompanyOf(S(b, "receiverCompanyId"));
    if (CompanyOf(S(b, "carrierCompanyId")) == null) return $"Nie znaleziono przewoźnika {S(b, "carrierCompanyId")}";
    if (receiver == null) return $"Nie znaleziono przejmującego {S(b, "receiverCompanyId")}";
    if (!receiver.Eups().Any(e => S(e, "eupId") == S(b, "receiverEupId"))) return $"Nie znaleziono miejsca działalności przejmującego {S(b, "receiverEupId")}";
    if (WasteCode(S(b, "wasteCodeId")) == null) return $"Nieznany kod odpadu {S(b, "wasteCodeId")}";
    if (!string.IsNullOrEmpty(S(b, "wasteProcessId")) && !wasteProcesses.Any(p => S(p!.AsObject(), "wasteProcessId") == S(b, "wasteProcessId")))
        return $"Nieznany proces {S(b, "wasteProcessId")}";
    return null;
}

void CopyKeo(JsonObject from, JsonObject card)
{
    foreach (var name in new[] { "wasteCodeId", "isWasteGenerating", "isWasteCollecting", "isSalvage", "isNeutralization", "wasteMass", "wasteCodeExtended", "wasteCodeExtendedDescription", "hazardousWasteReclassification", "hazardousWasteReclassificationDescription", "installationName" })
        card[name] = from[name]?.DeepClone();
}

JsonObject KeoDto(JsonObject card)
{
    var dto = Without(card, "entries");
    dto["canBeDeleted"] = CanBeDeleted(card);
    // Every card reports user-1 as its creator, whoever made it, while the real register names the
    // user who created the card.
    dto["createdByUserId"] = "user-1";
    return dto;
}

JsonObject Collected(JsonObject b, string id) => new()
{
    ["keoCollectedId"] = id, ["keoId"] = S(b, "KeoId"), ["kpoId"] = S(b, "KpoId"), ["collectedDate"] = S(b, "CollectedDate"),
    ["collectedMass"] = decimal.Parse(S(b, "CollectedMass") ?? "0", CultureInfo.InvariantCulture), ["collectionWay"] = S(b, "CollectionWay")
};

// index 0 and 1 both give the first page: entry searches count from 1, card searches from 0.
JsonObject Page(IEnumerable<JsonObject> all, int index, int size)
{
    var list = all.ToList();
    size = size <= 0 ? 100 : size;
    var number = Math.Max(index, 1);
    var pages = (list.Count + size - 1) / size;
    return new JsonObject
    {
        ["items"] = new JsonArray(list.Skip((number - 1) * size).Take(size).Select(i => (JsonNode)i.DeepClone()).ToArray()),
        ["pageSize"] = size, ["pageNumber"] = number, ["totalPagesNumber"] = pages, ["totalResultNumber"] = list.Count,
        ["hasPreviousPage"] = number > 1, ["hasNextPage"] = number < pages
    };
}

static class Extensions
{
    public static IEnumerable<JsonObject> Eups(this JsonObject company) => company?["eups"]?.AsArray().Select(e => e!.AsObject()) ?? Enumerable.Empty<JsonObject>();
}
