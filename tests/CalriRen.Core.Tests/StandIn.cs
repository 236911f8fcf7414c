using CalriRen.Core;
using CalriRen.Stubs;
using Microsoft.AspNetCore.Builder;

namespace CalriRen.Core.Tests;

/// <summary>
/// The stand-in store server on a free loopback port, with its keys and a copy of its
/// catalogue in a temp folder, and stores joined to it as a launcher joins them.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Dir { get; } = Directory.CreateTempSubdirectory("calriren-jobs-").FullName;
    public string CatalogPath => Path.Combine(Dir, "catalog.json");
    public string Url { get; }
    public ServerTrust Trust { get; }

    private StandIn()
    {
        File.Copy(Path.Combine(StoreServer.StubDir, "catalog.json"), CatalogPath);
        var keys = Path.Combine(Dir, "keys");
        _app = StoreServer.Create(["--urls", "http://127.0.0.1:0", "--keys", keys, "--catalog", CatalogPath,
            "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
        Trust = new ServerTrust(File.ReadAllText(Path.Combine(keys, "server_public_key.pem")));
    }

    public static StandIn Start() => new();

    /// <summary>A store with its own data folder; the name keeps two players' data apart.</summary>
    public StoreService Store(string player = "player", Func<ServerTrust>? trust = null)
    {
        var settings = LauncherSettings.Load(Path.Combine(Dir, player));
        settings.ServerUrl = Url;
        return new StoreService(settings, hardwareId: "test-hardware", trust: trust ?? (() => Trust));
    }

    /// <summary>A registered player who has claimed and installed the free game.</summary>
    public async Task<(StoreService Store, GameItem Game)> InstalledAsync()
    {
        var store = Store();
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        var game = store.Games.First(g => g.Slug == "neon-drift");
        await store.AcquireAsync(game);
        await store.InstallAsync(game);
        return (store, game);
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Dir, recursive: true);
    }
}
