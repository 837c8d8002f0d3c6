// A plain stand-in for RALRENOR's web services, not those services: an ASP.NET Core minimal API on
// 127.0.0.1 that answers the app's API callers (src/RALRENOR/ApiCallers) in the JSON they use. It keeps
// its state in memory, per signed-in user, and computes every answer from what it was sent.
//   dotnet run --project stubs/ServicesStandIn -- [PORT] USER:PASSWORD... [--version X]
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Microsoft.IdentityModel.Tokens;

int port = 5080;
// With no version given, one older than any, so no update is offered.
string version = "0.0";
var passwords = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--version" && i + 1 < args.Length) version = args[++i];
    else if (int.TryParse(args[i], out int p)) port = p;
    else if (args[i].Split(':', 2) is [var user, var password]) passwords[user] = password;
}

// Access tokens live this long, so the app's refresh path is taken within one sitting.
var tokenLifetime = TimeSpan.FromMinutes(5);
var signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
var accessTokens = new Dictionary<string, (string user, DateTime expires)>();
var refreshTokens = new Dictionary<string, string>();
var users = new Dictionary<string, UserState>();
int nextRequestId = 1;
var state = new object();

// ExcelDataReader needs the code pages that .NET does not load by default.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// Every path but login and refresh wants a bearer token this stand-in issued, unexpired and not
// logged out; the user it names is the one whose state the call reads and writes.
app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value ?? "";
    if (path.Equals("/api/Auth/login", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/Auth/refresh", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }
    string token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
    lock (state)
    {
        if (!accessTokens.TryGetValue(token, out var issued) || issued.expires <= DateTime.UtcNow)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        context.Items["user"] = issued.user;
        context.Items["token"] = token;
    }
    await next();
});

app.MapPost("/api/Auth/login", (LoginBody body) =>
    body.username != null && passwords.TryGetValue(body.username, out string? password) && password == body.password
        ? Results.Json(issueTokens(body.username))
        : Results.Unauthorized());

app.MapPost("/api/Auth/validate", () => Results.Ok());

app.MapPost("/api/Auth/refresh", (RefreshBody body) =>
{
    lock (state)
    {
        if (body.refreshToken == null || !refreshTokens.Remove(body.refreshToken, out string? user)) return Results.Unauthorized();
        return Results.Json(issueTokens(user));
    }
});

app.MapPost("/api/Auth/logout", (HttpContext context) =>
{
    lock (state) accessTokens.Remove((string)context.Items["token"]!);
    return Results.Ok();
});

// Each bar comes back with its closing time; a bar whose time or bar size cannot be read is left
// out, and a bar repeated in the batch is kept once. The requests come back as sent.
app.MapPost("/CleanData", (JsonObject body, HttpContext context) =>
{
    var bars = body["histoDatas"] as JsonArray ?? new JsonArray();
    var seen = new HashSet<string>();
    foreach (var bar in bars.ToList())
    {
        string? close = closeBarDateTime(bar?["barDateTime"]?.ToString(), bar?["barSize"]?.ToString());
        if (close == null || !seen.Add($"{bar!["barDateTime"]}|{bar["identifier"]}|{bar["dataType"]}|{bar["barSize"]}"))
        {
            bars.Remove(bar);
            continue;
        }
        bar["closeBarDateTime"] = close;
    }
    if (body["saveToCloud"]?.GetValue<bool>() == true)
    {
        lock (state)
        {
            var user = userState(context);
            user.bars.AddRange(bars);
            foreach (var request in (body["requestAndStatistics"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                user.requests[request["id"]!.GetValue<int>()] = request;
        }
    }
    return Results.Json(body);
});

// Reads a .csv or .xlsx request file whose first row names the request fields and answers its rows
// as requests with new ids and progress 0; with saveToCloud "True" they are kept for the user.
app.MapPost("/Upload", async (HttpRequest httpRequest, HttpContext context) =>
{
    var form = await httpRequest.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return Results.BadRequest("No file was sent.");
    var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    stream.Position = 0;
    using var reader = Path.GetExtension(file.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
        ? ExcelReaderFactory.CreateCsvReader(stream)
        : ExcelReaderFactory.CreateReader(stream);

    var requests = new List<JsonObject>();
    string[] names = reader.Read() ? Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i)?.ToString()?.Trim() ?? "").ToArray() : [];
    for (int row = 2; reader.Read(); row++)
    {
        var request = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        for (int i = 0; i < Math.Min(names.Length, reader.FieldCount); i++)
        {
            JsonNode? value = cellValue(reader.GetValue(i));
            if (names[i] != "" && value != null) request[names[i]] = value;
        }
        if (request.Count == 0) continue;
        if (string.IsNullOrWhiteSpace(request["identifier"]?.ToString()) || string.IsNullOrWhiteSpace(request["symbol"]?.ToString()))
            return Results.BadRequest($"Row {row} of {file.FileName} has no identifier or no symbol.");
        requests.Add(request);
    }
    lock (state)
    {
        foreach (var request in requests)
        {
            request["id"] = nextRequestId++;
            request["progress"] = 0d;
        }
        if (form["saveToCloud"] == "True")
        {
            var user = userState(context);
            foreach (var request in requests) user.requests[request["id"]!.GetValue<int>()] = request;
        }
    }
    return Results.Json(requests);
});

// Hands out up to count of the user's kept requests that are not yet taken, and counts them as
// reserved (progress 50) until /CleanData brings their new state.
app.MapGet("/Requests", (int count, HttpContext context) =>
{
    lock (state)
    {
        var requests = userState(context).requests.Values.Where(r => progress(r) is null or 0).Take(count).ToList();
        foreach (var request in requests) request["progress"] = 50d;
        return Results.Json(requests);
    }
});

app.MapGet("/Status", (HttpContext context) =>
{
    lock (state)
    {
        var requests = userState(context).requests.Values;
        return Results.Json(new { processed = requests.Count(r => progress(r) == 100), totalRequests = requests.Count });
    }
});

app.MapGet("/Version", () => Results.Json(version));

Console.WriteLine($"Services stand-in listening on 127.0.0.1:{port}");
app.Run();

object issueTokens(string user)
{
    var expires = DateTime.UtcNow.Add(tokenLifetime);
    var jwt = new JwtSecurityToken(
        claims: [new Claim(JwtRegisteredClaimNames.Sub, user), new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())],
        expires: expires,
        signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256));
    string token = new JwtSecurityTokenHandler().WriteToken(jwt);
    string refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    lock (state)
    {
        accessTokens[token] = (user, expires);
        refreshTokens[refreshToken] = user;
    }
    return new { token, refreshToken };
}

UserState userState(HttpContext context)
{
    string user = (string)context.Items["user"]!;
    if (!users.TryGetValue(user, out var found)) users[user] = found = new UserState();
    return found;
}

static double? progress(JsonObject request) => request["progress"]?.GetValue<double>();

// barDateTime plus the bar size as TWS names it ("30 secs", "1 min", "1 hour", "1 day", "1 week",
// "1 month"), in the same wall-clock form and zone designator as barDateTime; null when either cannot be read.
static string? closeBarDateTime(string? barDateTime, string? barSize)
{
    if (barDateTime == null || !DateTimeOffset.TryParse(barDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)) return null;
    if (barSize?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is not [var number, var unit] || !int.TryParse(number, out int n)) return null;
    DateTimeOffset? close = unit.TrimEnd('s') switch
    {
        "sec" => time.AddSeconds(n),
        "min" => time.AddMinutes(n),
        "hour" => time.AddHours(n),
        "day" => time.AddDays(n),
        "week" => time.AddDays(7 * n),
        "month" => time.AddMonths(n),
        _ => null,
    };
    return close == null ? null
        : close.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + Regex.Match(barDateTime, @"(Z|[+-]\d{2}:\d{2})$").Value;
}

// A cell as the app's JSON reads it: text (numbers too, which the web defaults read from strings),
// true/false as booleans, spreadsheet dates as dates, times of day as times; an empty cell gives null.
static JsonNode? cellValue(object? cell) => cell switch
{
    null => null,
    bool b => b,
    DateTime d when d.TimeOfDay == TimeSpan.Zero => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    DateTime d when d.Year < 1901 => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
    DateTime d => d.ToString("s", CultureInfo.InvariantCulture),
    _ => Convert.ToString(cell, CultureInfo.InvariantCulture)!.Trim() is var text && text != ""
        ? (bool.TryParse(text, out bool flag) ? flag : text)
        : null,
};

record LoginBody(string? username, string? password);
record RefreshBody(string? refreshToken);

class UserState
{
    public readonly SortedDictionary<int, JsonObject> requests = new();
    public readonly List<JsonNode?> bars = new();
}
