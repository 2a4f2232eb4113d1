// A stand-in for the online account and password service, for local runs and tests. Accounts and
// their points, live tokens and the passwords stored per archive MD5 live in memory for the life of
// the process, and every answer is computed from them.
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --account demo@example.com:secret:20
// Switches: --urls URL (default http://127.0.0.1:5080), --account EMAIL:PASSWORD:POINTS (repeatable),
// --token-lifetime SECONDS (default 3600), --no-candidates (the candidates endpoint answers 404, so
// clients fall back to the older single-password endpoint).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MidaVel.ApiServer;

var urls = "http://127.0.0.1:5080";
var lifetime = 3600L;
var candidatesEnabled = true;
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

try
{
    for (var i = 0; i < args.Length; i++)
    {
        var name = args[i];
        string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{name} needs a value");
        switch (name)
        {
            case "--urls": urls = Value(); break;
            case "--token-lifetime":
                lifetime = long.TryParse(Value(), out var seconds) && seconds > 0
                    ? seconds : throw new ArgumentException("--token-lifetime wants a positive number of seconds");
                break;
            case "--no-candidates": candidatesEnabled = false; break;
            case "--account":
                // email:password:points; the password is whatever lies between the first and last colon.
                var spec = Value();
                int first = spec.IndexOf(':'), last = spec.LastIndexOf(':');
                if (first <= 0 || last == first || !int.TryParse(spec[(last + 1)..], out var points))
                {
                    throw new ArgumentException($"--account wants email:password:points, got '{spec}'");
                }
                accounts[spec[..first]] = new Account(spec[(first + 1)..last]) { Points = points };
                break;
            default: throw new ArgumentException($"unknown switch {name}");
        }
    }
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

var signingKey = RandomNumberGenerator.GetBytes(32);
var tokens = new Dictionary<string, (string Email, long Exp)>(StringComparer.Ordinal);
var passwords = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // md5 -> oldest first
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapPost("/api/system/login", (LoginBody body) =>
{
    if (Missing(("Email", body.Email), ("Password", body.Password)) is { } invalid) return invalid;
    lock (gate)
    {
        var email = body.Email!.Trim();
        return accounts.TryGetValue(email, out var account) && account.Password == body.Password
            ? Ok(new { token = Issue(email) })
            : Fail("邮箱或密码错误");
    }
});

app.MapPost("/api/system/refresh-token", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Bearer(request) is not { } token) return Results.Unauthorized();
        var email = tokens[token].Email;
        tokens.Remove(token);
        return Ok(new { token = Issue(email) });
    }
});

app.MapGet("/api/system/point", (HttpRequest request) =>
{
    lock (gate)
    {
        return Caller(request) is { } account ? Ok(account.Points) : Results.Unauthorized();
    }
});

if (candidatesEnabled)
{
    app.MapPost("/api/unzip/password-candidates", (HttpRequest request, FileBody body) =>
        Lookup(request, body, stored => stored.Select(p => new { password = p }).ToList()));
}

app.MapPost("/api/unzip/unzip-file", (HttpRequest request, FileBody body) =>
    Lookup(request, body, stored => stored.FirstOrDefault() ?? ""));

app.MapPost("/api/unzip/upload-password", (HttpRequest request, FileBody body) =>
{
    lock (gate)
    {
        if (Caller(request) is null) return Results.Unauthorized();
        if (Missing(("Md5", body.Md5), ("Password", body.Password)) is { } invalid) return invalid;
        var md5 = body.Md5!.Trim();
        var stored = passwords.TryGetValue(md5, out var list) ? list : passwords[md5] = [];
        if (!stored.Contains(body.Password!)) stored.Add(body.Password!);
        return Ok(null);
    }
});

await app.StartAsync();
Console.WriteLine($"ApiServer listening on {urls} with {accounts.Count} account(s); token lifetime {lifetime}s");
await app.WaitForShutdownAsync();
return 0;

// Both lookups: authenticate, validate, charge one point, then shape the stored passwords.
IResult Lookup(HttpRequest request, FileBody body, Func<List<string>, object> shape)
{
    lock (gate)
    {
        if (Caller(request) is not { } account) return Results.Unauthorized();
        if (Missing(("Md5", body.Md5)) is { } invalid) return invalid;
        if (account.Points <= 0) return Fail("积分不足，请邀请好友获取积分");
        account.Points--;
        return Ok(shape(passwords.TryGetValue(body.Md5!.Trim(), out var stored) ? stored : []));
    }
}

// JWT-shaped: base64url header.payload.signature, HMAC-SHA256 with this process's random key.
string Issue(string email)
{
    var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lifetime;
    var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
    var claims = new { sub = email, exp, jti = Guid.NewGuid().ToString("N") };
    var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
    var signature = Base64Url.EncodeToString(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes($"{head}.{payload}")));
    var token = $"{head}.{payload}.{signature}";
    tokens[token] = (email, exp);
    return token;
}

// The bearer token if it is live; expired ones are dropped on sight. Call under the lock.
string? Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    var token = header["Bearer ".Length..].Trim();
    if (!tokens.TryGetValue(token, out var entry)) return null;
    if (entry.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return token;
    tokens.Remove(token);
    return null;
}

Account? Caller(HttpRequest request) => Bearer(request) is { } token ? accounts[tokens[token].Email] : null;

static IResult Ok(object? data) => Results.Json(new { succeeded = true, data });

static IResult Fail(string message) => Results.Json(new { succeeded = false, message }, statusCode: 400);

// ModelState-shaped 400 naming every blank field, or null when all are filled in.
static IResult? Missing(params (string Name, string? Value)[] fields)
{
    var errors = fields.Where(f => string.IsNullOrWhiteSpace(f.Value))
        .ToDictionary(f => f.Name, f => new[] { $"The {f.Name} field is required." });
    return errors.Count == 0 ? null : Results.Json(new { succeeded = false, errors }, statusCode: 400);
}

namespace MidaVel.ApiServer
{
    sealed class Account(string password)
    {
        public string Password => password;
        public int Points;
    }

    record LoginBody(string? Email, string? Password);

    record FileBody(string? FileName, long FileSize, string? Md5, string? Password);
}
