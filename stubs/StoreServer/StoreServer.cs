// A stand-in for the store server: accounts, phone sign-in, the catalogue, signed and encrypted
// builds and their content keys, all kept in memory but for the key pair. Billing and the licence
// server are not rebuilt: every purchase is answered unpaid and every launch licence refused.
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalriRen.Core;

namespace CalriRen.Stubs;

public sealed class StoreServer
{
    /// <summary>The folder of this project's sources, which holds catalog.json and games/.</summary>
    public static string StubDir => typeof(StoreServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "StubDir").Value!;

    private static readonly TimeSpan DeviceCodeLifetime = TimeSpan.FromMinutes(10);

    private readonly RSA _rsa = RSA.Create();
    private readonly string _catalogPath;
    private readonly object _lock = new();
    private readonly List<User> _users = [];
    private readonly Dictionary<string, User> _sessions = [];
    private readonly Dictionary<string, DeviceCode> _deviceCodes = [];
    private readonly Dictionary<(string Slug, string Version), SealedBuild> _builds = [];

    private sealed record User(string Username, string Email, string Password, HashSet<string> Owned);
    private sealed class DeviceCode(string userCode)
    {
        public string UserCode { get; } = userCode;
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        public User? ApprovedBy { get; set; }
    }
    private sealed record SealedBuild(BuildDto Build, byte[] Package, byte[] Key);
    /// <summary>A catalogue entry's build, beside the GameDto fields of the same entry.</summary>
    private sealed record BuildSource(string? Version, string? Folder, string? ExePath, string? LaunchArgs, string? ReleaseNotes);
    /// <summary>Every field any request body carries.</summary>
    private sealed record Body(string? Username, string? Email, string? Password, string? Login,
        string? DeviceCode, string? UserCode);
    /// <summary>Answered as {"error": message} with the given status.</summary>
    private sealed class Refusal(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    /// <summary>
    /// Options: --urls (default http://localhost:8000), --keys DIR (default keys/ at the repo
    /// root) and --catalog FILE (default catalog.json beside this file).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:8000");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
        });
        var store = new StoreServer(
            builder.Configuration["keys"] ?? Path.Combine(StubDir, "..", "..", "keys"),
            builder.Configuration["catalog"] ?? Path.Combine(StubDir, "catalog.json"));
        var app = builder.Build();
        store.Map(app);
        return app;
    }

    private StoreServer(string keysDir, string catalogPath)
    {
        _catalogPath = catalogPath;
        var privatePath = Path.Combine(keysDir, "server_private_key.pem");
        if (File.Exists(privatePath))
        {
            _rsa.ImportFromPem(File.ReadAllText(privatePath));
            return;
        }
        _rsa.KeySize = 2048;
        Directory.CreateDirectory(keysDir);
        File.WriteAllText(privatePath, _rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(keysDir, "server_public_key.pem"), _rsa.ExportSubjectPublicKeyInfoPem());
    }

    private void Map(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            try { await next(http); }
            catch (Refusal r)
            {
                http.Response.StatusCode = r.Status;
                await http.Response.WriteAsJsonAsync(new { error = r.Message });
            }
        });

        app.MapPost("api/auth/register", (Body b) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(b.Username) || string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.Password))
                throw new Refusal(400, "Enter a username, an email and a password.");
            if (_users.Any(u => u.Username.Equals(b.Username, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(400, "That username is taken.");
            if (_users.Any(u => u.Email.Equals(b.Email, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(400, "That email already has an account.");
            var user = new User(b.Username, b.Email, b.Password, []);
            _users.Add(user);
            return Session(user);
        }));
        app.MapPost("api/auth/login", (Body b) => Locked(() => Session(Check(b.Login, b.Password))));
        app.MapPost("api/auth/logout", (HttpRequest r) => Locked(() =>
        {
            Caller(r, required: true);
            _sessions.Remove(Token(r)!);
            return Results.NoContent();
        }));

        app.MapPost("api/auth/device", (HttpRequest r) => Locked(() =>
        {
            var deviceCode = NewToken();
            var userCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            _deviceCodes[deviceCode] = new DeviceCode(userCode);
            return Results.Ok(new DeviceCodeStart
            {
                DeviceCode = deviceCode, UserCode = userCode, Interval = 2,
                VerificationUrl = $"{r.Scheme}://{r.Host}/api/auth/device/approve",
            });
        }));
        app.MapPost("api/auth/device/approve", (Body b) => Locked(() =>
        {
            var code = _deviceCodes.Values.FirstOrDefault(c => c.UserCode == b.UserCode?.Trim().ToUpperInvariant()
                                                                && !Expired(c))
                ?? throw new Refusal(400, "That code is wrong or has expired. Ask the launcher for a new one.");
            code.ApprovedBy = Check(b.Login, b.Password);
            return Results.NoContent();
        }));
        app.MapPost("api/auth/device/poll", (Body b) => Locked(() =>
        {
            // A code is answered approved once; after that, like any code it doesn't know, expired.
            if (b.DeviceCode is null || !_deviceCodes.TryGetValue(b.DeviceCode, out var code) || Expired(code))
            {
                if (b.DeviceCode is not null) _deviceCodes.Remove(b.DeviceCode);
                return Results.Ok(new DeviceCodePoll { Status = "expired" });
            }
            if (code.ApprovedBy is not { } user) return Results.Ok(new DeviceCodePoll { Status = "pending" });
            _deviceCodes.Remove(b.DeviceCode);
            return Results.Ok(new DeviceCodePoll { Status = "approved", Token = NewSession(user), Username = user.Username });
        }));

        app.MapGet("api/account", (HttpRequest r) => Locked(() =>
        {
            var user = Caller(r, required: true)!;
            return Results.Ok(new AccountInfo { Username = user.Username, Email = user.Email });
        }));

        app.MapGet("api/games", (HttpRequest r) => Locked(() =>
        {
            var user = Caller(r, required: false);
            var games = ReadCatalog().Select(e =>
            {
                e.Game.Owned = user?.Owned.Contains(e.Game.Slug) == true;
                e.Game.CurrentBuild = e.Build.Version is null ? null : Seal(e.Game.Slug, e.Build).Build;
                return e.Game;
            });
            return Results.Ok(games.ToList());
        }));
        app.MapPost("api/games/{slug}/acquire", (HttpRequest r, string slug) => Locked(() =>
        {
            var user = Caller(r, required: true)!;
            var game = Find(slug).Game;
            if (game.PriceCents > 0 && !user.Owned.Contains(slug))
                throw new Refusal(402, $"{game.Title} costs {game.PriceCents / 100m:0.00} dollars, and this store can't take payments.");
            user.Owned.Add(slug);
            return Results.NoContent();
        }));
        app.MapGet("api/games/{slug}/builds/{version}/package", (HttpRequest r, string slug, string version) =>
            Locked(() => Results.Bytes(OwnedBuild(r, slug, version).Package, "application/octet-stream")));
        app.MapGet("api/games/{slug}/builds/{version}/key", (HttpRequest r, string slug, string version) =>
            Locked(() => Results.Ok(new { key = Convert.ToBase64String(OwnedBuild(r, slug, version).Key) })));
        app.MapPost("api/games/{slug}/builds/{version}/license", (HttpRequest r, string slug, string version) => Locked(() =>
        {
            Caller(r, required: true);
            return Results.Json(new { error = "Launch licences can't be issued by this store, so the game can't be started." },
                statusCode: 403);
        }));
    }

    private static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private IResult Locked(Func<IResult> handler) { lock (_lock) return handler(); }

    private static bool Expired(DeviceCode code) => DateTimeOffset.UtcNow - code.Created > DeviceCodeLifetime;

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    private string NewSession(User user)
    {
        var token = NewToken();
        _sessions[token] = user;
        return token;
    }

    private IResult Session(User user) => Results.Ok(new { token = NewSession(user), username = user.Username });

    private User Check(string? login, string? password)
        => _users.FirstOrDefault(u => (u.Username.Equals(login, StringComparison.OrdinalIgnoreCase)
                                       || u.Email.Equals(login, StringComparison.OrdinalIgnoreCase))
                                      && u.Password == password)
           ?? throw new Refusal(400, "That username or password is wrong.");

    private static string? Token(HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    /// <summary>The signed-in player; a token it doesn't know is always refused with 401.</summary>
    private User? Caller(HttpRequest r, bool required)
    {
        if (Token(r) is not { } token)
            return required ? throw new Refusal(401, "Sign in first.") : null;
        return _sessions.GetValueOrDefault(token) ?? throw new Refusal(401, "Your session has ended. Sign in again.");
    }

    /// <summary>Read at every request, so a version changed while the server runs publishes an update.</summary>
    private List<(GameDto Game, BuildSource Build)> ReadCatalog()
        => JsonNode.Parse(File.ReadAllText(_catalogPath))!.AsArray()
            .Select(n => (n.Deserialize<GameDto>(Json.Options)!, n.Deserialize<BuildSource>(Json.Options)!))
            .ToList();

    private (GameDto Game, BuildSource Build) Find(string slug)
    {
        var entry = ReadCatalog().FirstOrDefault(e => e.Game.Slug == slug);
        return entry.Game is null ? throw new Refusal(404, "There's no game called " + slug + ".") : entry;
    }

    private SealedBuild OwnedBuild(HttpRequest r, string slug, string version)
    {
        var user = Caller(r, required: true)!;
        var (game, source) = Find(slug);
        if (!user.Owned.Contains(slug)) throw new Refusal(403, $"You don't own {game.Title}.");
        return _builds.GetValueOrDefault((slug, version))
            ?? (source.Version == version ? Seal(slug, source) : throw new Refusal(404, $"{game.Title} has no version {version}."));
    }

    /// <summary>
    /// Zips the game's folder, encrypts the zip under a fresh content key as Package.DecryptAsync
    /// reads it, and signs the manifest; once per game and version.
    /// </summary>
    private SealedBuild Seal(string slug, BuildSource source)
    {
        var version = source.Version!;
        if (_builds.TryGetValue((slug, version), out var done)) return done;

        var dir = Path.Combine(StubDir, "games", source.Folder ?? slug);
        var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
            f => Path.GetRelativePath(dir, f).Replace('\\', '/'),
            f => Sha256Hex(File.ReadAllBytes(f)));
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(dir, zip);
        var plain = zip.ToArray();

        using var aes = Aes.Create();
        aes.Key = RandomNumberGenerator.GetBytes(32);
        byte[] package = [.. aes.IV, .. aes.EncryptCbc(plain, aes.IV)];
        var packageSha = Sha256Hex(package);

        var manifest = JsonSerializer.Serialize(new BuildManifest
        {
            Format = 1, Game = slug, Version = version,
            ExePath = source.ExePath ?? "", LaunchArgs = source.LaunchArgs ?? "", Files = files,
            PackageSha256 = packageSha,
            PlainSha256 = Sha256Hex(plain),
        }, Json.Options);
        var signature = _rsa.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var build = new BuildDto
        {
            Version = version, ExePath = source.ExePath ?? "", LaunchArgs = source.LaunchArgs ?? "",
            SizeBytes = package.Length, Sha256 = packageSha, ReleaseNotes = source.ReleaseNotes ?? "",
            Manifest = manifest, Signature = Convert.ToBase64String(signature),
        };
        return _builds[(slug, version)] = new SealedBuild(build, package, aes.Key);
    }
}
