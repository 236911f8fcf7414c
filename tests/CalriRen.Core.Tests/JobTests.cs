using System.Net.Http.Json;
using System.Security.Cryptography;
using CalriRen.Core;

namespace CalriRen.Core.Tests;

/// <summary>Each job of StoreService, against the stand-in store server.</summary>
public sealed class JobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts its own server,
    /// and DisposeAsync stops it.
    /// </summary>
    private readonly StandIn _server = StandIn.Start();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _server.DisposeAsync().AsTask();

    [Fact]
    public async Task RegisterSignOutAndSignInByEmail()
    {
        using var store = _server.Store();
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        Assert.True(store.IsSignedIn);
        Assert.Equal("ann", store.Username);
        Assert.Equal("ann@example.com", (await store.GetAccountAsync()).Email);

        await store.SignOutAsync();
        Assert.False(store.IsSignedIn);
        await store.SignInAsync("ann@example.com", "secret");
        // Loading the settings again from the data folder shows that the sign-in saved the
        // username.
        Assert.Equal("ann", LauncherSettings.Load(store.Settings.DataDir).Username);

        await store.SignOutAsync();
        // A wrong password is refused by the server, so the sign-in throws and the store stays
        // signed out.
        await Assert.ThrowsAsync<CalriRenApiException>(() => store.SignInAsync("ann", "wrong"));
        Assert.False(store.IsSignedIn);
    }

    [Fact]
    public async Task PhoneSignInIsPendingUntilThePhoneApproves()
    {
        // A separate store registers the account and claims a game, then is disposed, so the
        // library being checked later lives on the server account.
        using (var owner = _server.Store("owner"))
        {
            await owner.RegisterAsync("ann", "ann@example.com", "secret");
            await owner.AcquireAsync(owner.Games.First(g => g.Slug == "neon-drift"));
        }

        using var store = _server.Store();
        var code = await store.StartPhoneSignInAsync();
        // Polling before the phone approves reports "pending" and stores no session.
        Assert.Equal("pending", (await store.PollPhoneSignInAsync(code.DeviceCode)).Status);
        Assert.False(store.IsSignedIn);

        using var phone = new HttpClient();
        // This posts directly to the verification URL with snake_case fields, standing in for the
        // phone.
        var approval = await phone.PostAsJsonAsync(code.VerificationUrl,
            new { user_code = code.UserCode, login = "ann", password = "secret" });
        approval.EnsureSuccessStatusCode();

        Assert.Equal("approved", (await store.PollPhoneSignInAsync(code.DeviceCode)).Status);
        Assert.True(store.IsSignedIn);
        Assert.Equal("ann", store.Username);
        // The game claimed by the other store shows up here because ownership is kept on the
        // server account.
        Assert.Equal(["neon-drift"], store.Library.Select(g => g.Slug));
    }

    [Fact]
    public async Task CatalogueKeepsServerOrderAndEmptiesWhenTheServerIsGone()
    {
        using var store = _server.Store();
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        Assert.True(store.IsConnected);
        // Games keep the order the server sent them in, and only neon-drift is featured.
        Assert.Equal(["neon-drift", "star-siege", "pixel-pilots"], store.Games.Select(g => g.Slug));
        Assert.Equal(["neon-drift"], store.Featured.Select(g => g.Slug));
        Assert.Empty(store.Library);
        await store.AcquireAsync(store.Games.First(g => g.Slug == "pixel-pilots"));
        Assert.Equal(["pixel-pilots"], store.Library.Select(g => g.Slug));

        // Once the server has stopped, the refresh does not throw: it records an error, marks the
        // store disconnected and empties the catalogue.
        await _server.StopAsync();
        await store.RefreshAsync();
        Assert.False(store.IsConnected);
        Assert.NotNull(store.LastError);
        Assert.Empty(store.Games);
    }

    [Fact]
    public async Task ClaimOwnsFreeGamesAndRefusesPaidOnes()
    {
        using var store = _server.Store();
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        await store.AcquireAsync(store.Games.First(g => g.Slug == "neon-drift"));
        var paid = store.Games.First(g => g.Slug == "star-siege");
        // star-siege costs money, so the claim is refused, and the local game stays unowned.
        await Assert.ThrowsAsync<CalriRenApiException>(() => store.AcquireAsync(paid));
        Assert.False(paid.Owned);

        await store.RefreshAsync();
        Assert.True(store.Games.First(g => g.Slug == "neon-drift").Owned);
        Assert.False(store.Games.First(g => g.Slug == "star-siege").Owned);
    }

    [Fact]
    public async Task InstallReportsItsPhasesAndUpdateReplacesTheOldVersion()
    {
        using var store = _server.Store();
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        var game = store.Games.First(g => g.Slug == "neon-drift");
        await store.AcquireAsync(game);

        var phases = new List<string>();
        // The recorder adds a phase only when it differs from the last one, so the list holds the
        // order of the phases, each listed once.
        await store.Installs.InstallAsync(game.Dto, new Recorder(p => { if (phases.LastOrDefault() != p.Phase) phases.Add(p.Phase); }));
        Assert.Equal(["Downloading", "Verifying", "Decrypting", "Installing", "Verifying files"], phases);
        var oldDir = Path.Combine(store.Settings.InstallRoot, "neon-drift", "1.0.0");
        Assert.True(File.Exists(Path.Combine(oldDir, "run.sh")));
        Assert.True(File.Exists(Path.Combine(oldDir, "data", "level1.txt")));
        await store.RefreshAsync();
        Assert.Equal(PrimaryAction.Play, game.Action);
        // A fresh InstallManager built from the saved settings finds the entry, which shows
        // installed.json was written.
        Assert.NotNull(new InstallManager(LauncherSettings.Load(store.Settings.DataDir), store.Api).Get("neon-drift"));

        store.Installs.RecordPlay("neon-drift", DateTimeOffset.Now, TimeSpan.FromMinutes(5));
        File.WriteAllText(_server.CatalogPath, File.ReadAllText(_server.CatalogPath).Replace("\"1.0.0\"", "\"1.1.0\""));
        await store.RefreshAsync();
        Assert.Equal("UPDATE", game.ActionText);
        await store.InstallAsync(game);
        Assert.Equal("1.1.0", game.Installed!.Version);
        Assert.Equal(PrimaryAction.Play, game.Action);
        // The update removes the old version's folder but keeps the 5 minutes of play time
        // recorded before it.
        Assert.False(Directory.Exists(oldDir));
        Assert.Equal(TimeSpan.FromMinutes(5), game.Installed.TotalPlayTime);
    }

    [Fact]
    public async Task BuildSignedByAnotherKeyIsRefused()
    {
        // The trust key is unrelated to the server's key, so the build's signature can't verify.
        using var otherKey = RSA.Create(2048);
        var other = new ServerTrust(otherKey.ExportSubjectPublicKeyInfoPem());
        using var store = _server.Store(trust: () => other);
        await store.RegisterAsync("ann", "ann@example.com", "secret");
        var game = store.Games.First(g => g.Slug == "neon-drift");
        await store.AcquireAsync(game);

        await Assert.ThrowsAsync<CalriRenApiException>(() => store.InstallAsync(game));
        // A failed check leaves neither an installed entry nor a game folder behind.
        Assert.Empty(store.Installs.Installed);
        Assert.False(Directory.Exists(Path.Combine(store.Settings.InstallRoot, "neon-drift")));
    }

    [Fact]
    public async Task UninstallRemovesTheFolderAndTheEntry()
    {
        var (store, game) = await _server.InstalledAsync();
        using var _ = store;
        store.Uninstall(game);
        Assert.False(game.IsInstalled);
        Assert.False(Directory.Exists(Path.Combine(store.Settings.InstallRoot, "neon-drift")));
        Assert.Empty(new InstallManager(store.Settings, store.Api).Installed);
    }

    [Fact]
    public async Task PlayIsRefusedAtTheLicenceAndForChangedFiles()
    {
        var (store, game) = await _server.InstalledAsync();
        using var _ = store;
        // The licence is refused, so the game doesn't start and no play time is recorded.
        await Assert.ThrowsAsync<CalriRenApiException>(() => store.PlayAsync(game));
        Assert.Null(store.Installs.Get("neon-drift")!.LastPlayedAt);

        // The changed executable writes down the licence variables it is handed.
        var installed = game.Installed!;
        File.WriteAllText(installed.FullExePath, "#!/bin/sh\necho \"$PHOTON_LICENSE $GEARBOX_LICENSE\" > licence.txt\n");
        // The changed-files message comes back instead of the licence refusal, so the file check
        // runs before the licence is asked for.
        var changed = await Assert.ThrowsAsync<CalriRenApiException>(() => store.PlayAsync(game));
        Assert.Equal("Neon Drift's files have changed. Uninstall and install it again.", changed.Message);

        // Behind the licence, as PlayAsync goes on once it has one.
        var started = DateTimeOffset.Now;
        // Calling GameRunner directly with a made-up licence tests the launch past the licence
        // step. The assertion expects the script's working folder to be InstallDir and both
        // variables to carry the licence.
        var elapsed = await GameRunner.RunAsync(installed, "test-licence");
        Assert.Equal("test-licence test-licence", File.ReadAllText(Path.Combine(installed.InstallDir, "licence.txt")).Trim());
        store.Installs.RecordPlay("neon-drift", started, elapsed);
        await store.RefreshAsync();
        Assert.StartsWith("Played 1m · last ", game.PlayTimeText);
    }

    [Fact]
    public async Task AnUnknownTokenSignsThePlayerOut()
    {
        using (var before = _server.Store())
        {
            // A 64-character token the server never issued is saved, so the next store loads and
            // sends it.
            before.Settings.Token = new string('a', 64);
            before.Settings.Username = "ghost";
            before.Settings.Save();
        }
        using var store = _server.Store();
        string? reason = null;
        store.SignedOut += r => reason = r;

        // The 401 raises SignedOut with the server's message, and the saved token and username are
        // cleared on disk too.
        await Assert.ThrowsAsync<CalriRenApiException>(() => store.GetAccountAsync());
        Assert.Equal("Your session has ended. Sign in again.", reason);
        Assert.False(store.IsSignedIn);
        var saved = LauncherSettings.Load(store.Settings.DataDir);
        Assert.Null(saved.Token);
        Assert.Null(saved.Username);
    }
}
