/*
 * Checks, without a server, the rules the launcher core keeps: which action, badge and texts a
 * GameItem shows; how LauncherSettings loads, normalises, saves and migrates its data; how
 * ServerTrust accepts or refuses a signed build manifest; how SafeExtract treats a zip entry that
 * escapes its folder; and how Package decrypts a download. Each test gets its own temp folder,
 * since xUnit builds a fresh class instance per test, and Dispose deletes it with everything
 * written there.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalriRen.Core;

namespace CalriRen.Core.Tests;

/// <summary>The rules the jobs rest on, none of which needs a server.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calriren-rules-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Defaults to a free, unowned game with build 2.0 of 3 MiB; passing a null version leaves the
    /// game with no current build.
    /// </summary>
    private static GameDto Game(long price = 0, bool owned = false, string? version = "2.0")
        => new() { Slug = "g", Title = "G", PriceCents = price, Owned = owned, MaxPlayers = 4,
                   CurrentBuild = version is null ? null : new BuildDto { Version = version, SizeBytes = 3 * 1024 * 1024 } };

    private static InstalledGame Installed(string version) => new() { Slug = "g", Version = version };

    [Fact]
    public void GameItemActionFollowsBusyOwnershipUpdateInstallAndBuildInOrder()
    {
        // A price of 1999 cents is expected to show as $19.99.
        var paid = new GameItem(Game(price: 1999), null);
        Assert.Equal((PrimaryAction.Get, "GET · FREE", "FREE"), Shown(new GameItem(Game(), null)));
        Assert.Equal((PrimaryAction.Buy, "BUY · $19.99", "$19.99"), Shown(paid));
        // Arming the confirmation changes only the text, asking for a second press before paying.
        paid.ConfirmArmed = true;
        Assert.Equal("SHOOT AGAIN TO PAY $19.99", paid.ActionText);
        // Owned but with no build gives Coming Soon, before install state is looked at.
        Assert.Equal((PrimaryAction.ComingSoon, "COMING SOON", "SOON"), Shown(new GameItem(Game(owned: true, version: null), null)));
        Assert.Equal((PrimaryAction.Install, "INSTALL", "OWNED"), Shown(new GameItem(Game(owned: true), null)));
        // Installed version 2.0 matches the build, so Play; installed 1.0 against build 2.0 gives
        // Update.
        Assert.Equal((PrimaryAction.Play, "PLAY", "INSTALLED"), Shown(new GameItem(Game(owned: true), Installed("2.0"))));
        var update = new GameItem(Game(owned: true), Installed("1.0"));
        Assert.Equal((PrimaryAction.Update, "UPDATE", "UPDATE"), Shown(update));
        // Busy overrides every other state: the action text is BusyText and the badge is Progress
        // 0.4 shown as 40%.
        update.IsBusy = true;
        update.Progress = 0.4;
        update.BusyText = "DOWNLOADING 40%";
        Assert.Equal((PrimaryAction.Busy, "DOWNLOADING 40%", "40%"), Shown(update));

        // Ownership is checked before install state: an unowned installed game still offers Get.
        Assert.Equal(PrimaryAction.Get, new GameItem(Game(), Installed("2.0")).Action);

        static (PrimaryAction, string, string) Shown(GameItem g) => (g.Action, g.ActionText, g.BadgeText);
    }

    [Fact]
    public void GameItemTextsDescribeVersionsPlayersAndPlayTime()
    {
        // The test changes this record after building the item and expects the item's texts to
        // follow.
        var installed = Installed("1.0");
        var item = new GameItem(Game(owned: true), installed);
        Assert.Equal("v1.0 installed · v2.0 available", item.VersionText);
        // 3 * 1024 * 1024 bytes is expected as "3 MB".
        Assert.Equal("v2.0 · 3 MB", new GameItem(Game(), null).VersionText);
        Assert.Equal("No build yet", new GameItem(Game(version: null), null).VersionText);
        Assert.Equal("1–4 PLAYERS", item.PlayersText);
        // With no play recorded the text is empty.
        Assert.Equal("", item.PlayTimeText);

        // Built in local time; the expected text shows the day as Mar 5.
        installed.LastPlayedAt = new DateTimeOffset(new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Local));
        // 95 minutes reads as 1h 35m; 10 seconds below is expected as 1m, not 0m.
        installed.TotalPlayTime = TimeSpan.FromMinutes(95);
        Assert.Equal("Played 1h 35m · last Mar 5", item.PlayTimeText);
        installed.TotalPlayTime = TimeSpan.FromSeconds(10);
        Assert.Equal("Played 1m · last Mar 5", item.PlayTimeText);
    }

    [Fact]
    public void LoadNormalisesTokenServerUrlAndInstallRoot()
    {
        // A server URL with trailing slashes, a short token and a blank install root.
        File.WriteAllText(Path.Combine(_dir, "settings.json"),
            """{"server_url": "http://store.test:8000//", "token": "short", "username": "ann", "install_root": " "}""");
        var settings = LauncherSettings.Load(_dir);
        // The short token is dropped, and the username is expected to be cleared with it.
        Assert.Null(settings.Token);
        Assert.Null(settings.Username);
        Assert.Equal("http://store.test:8000", settings.ServerUrl);
        // A blank install root falls back to a Games folder inside the data folder.
        Assert.Equal(Path.Combine(_dir, "Games"), settings.InstallRoot);

        // A 64-character token survives Save and a fresh Load together with its username.
        settings.Token = new string('a', 64);
        settings.Username = "ann";
        settings.Save();
        var reloaded = LauncherSettings.Load(_dir);
        Assert.Equal((new string('a', 64), "ann"), (reloaded.Token, reloaded.Username));
    }

    [Fact]
    public void MigrateMovesLegacyDataAndRewritesItsPathsButNeverOverwrites()
    {
        var legacy = Path.Combine(_dir, "GearBox");
        var target = Path.Combine(_dir, "CalriRen");
        // With no legacy folder the target is returned and nothing is created.
        Assert.Equal(target, LauncherSettings.MigrateLegacyDataDir(legacy, target));
        Assert.False(Directory.Exists(target));

        Directory.CreateDirectory(legacy);
        // An install record whose path lies inside the legacy folder, so the move must rewrite it.
        var installed = JsonSerializer.Serialize(new[] { new InstalledGame { InstallDir = Path.Combine(legacy, "Games", "g") } }, Json.Options);
        File.WriteAllText(Path.Combine(legacy, "installed.json"), installed);
        Assert.Equal(target, LauncherSettings.MigrateLegacyDataDir(legacy, target));
        Assert.False(Directory.Exists(legacy));
        var moved = JsonSerializer.Deserialize<List<InstalledGame>>(File.ReadAllText(Path.Combine(target, "installed.json")), Json.Options)!;
        Assert.Equal(Path.Combine(target, "Games", "g"), moved[0].InstallDir);

        // The target now exists, so a recreated legacy folder is left in place rather than merged
        // or overwritten.
        Directory.CreateDirectory(legacy);
        Assert.Equal(target, LauncherSettings.MigrateLegacyDataDir(legacy, target));
        Assert.True(Directory.Exists(legacy));
    }

    [Fact]
    public void VerifyBuildRefusesUnsignedTamperedForeignAndIncompleteManifests()
    {
        using var key = RSA.Create(2048);
        var trust = new ServerTrust(key.ExportSubjectPublicKeyInfoPem());
        // Signs the manifest's UTF-8 bytes with SHA-256 and PKCS#1 v1.5; the Files map lists only
        // run.sh, so any other executable path is missing from it.
        BuildDto Signed(int format = 1, string game = "g", string exe = "run.sh", RSA? signer = null)
        {
            var manifest = JsonSerializer.Serialize(new BuildManifest
            {
                Format = format, Game = game, Version = "1.0", ExePath = exe, Files = { ["run.sh"] = "00" },
            }, Json.Options);
            var signature = (signer ?? key).SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new BuildDto { Manifest = manifest, Signature = Convert.ToBase64String(signature) };
        }
        void Refused(string message, BuildDto build)
            => Assert.Equal(message, Assert.Throws<CalriRenApiException>(() => trust.VerifyBuild("g", build)).Message);

        Assert.Equal("run.sh", trust.VerifyBuild("g", Signed()).ExePath);
        // The manifest is kept but the signature is left off.
        Refused("This build isn't signed. Re-publish it with the current server.", new BuildDto { Manifest = Signed().Manifest });
        using var other = RSA.Create(2048);
        // A signature from a key the trust doesn't hold is refused like tampering.
        Refused("This build's signature is invalid. It may have been tampered with.", Signed(signer: other));
        var tampered = Signed();
        // Changing the version after signing makes the signature fail.
        tampered.Manifest = tampered.Manifest.Replace("1.0", "6.6");
        Refused("This build's signature is invalid. It may have been tampered with.", tampered);
        // Format 2 is newer than this client accepts.
        Refused("This build needs a newer version of CalriRen.", Signed(format: 2));
        // VerifyBuild is asked about "g", so a manifest for another game is refused even though
        // its signature is good.
        Refused("This build belongs to a different game.", Signed(game: "other"));
        Refused("Build manifest is missing its executable.", Signed(exe: "missing.exe"));
    }

    [Fact]
    public void SafeExtractRefusesAnEntryOutsideItsFolder()
    {
        // The entry name climbs out of the extraction folder with "..".
        var zipPath = Path.Combine(_dir, "evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            zip.CreateEntry("../escaped.txt");
        var error = Assert.Throws<CalriRenApiException>(() => InstallManager.SafeExtract(zipPath, Path.Combine(_dir, "out")));
        Assert.Equal("Unsafe path in build archive: ../escaped.txt", error.Message);
        // Refusal must come before anything is written outside the target folder.
        Assert.False(File.Exists(Path.Combine(_dir, "escaped.txt")));
    }

    [Fact]
    public async Task DecryptGivesTheZipBackUnderTheRightKeyOnly()
    {
        // Fixed bytes, so that the wrong key below fails its padding check every run.
        var plain = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        // A 32-byte key gives AES-256; the package file is the 16-byte IV followed by CBC
        // ciphertext with PKCS7 padding.
        var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var iv = new byte[16];
        using var aes = Aes.Create();
        aes.Key = key;
        var package = Path.Combine(_dir, "g.gbx");
        File.WriteAllBytes(package, [.. iv, .. aes.EncryptCbc(plain, iv)]);
        var zip = Path.Combine(_dir, "g.zip");

        // Recorder reports synchronously, so the list is complete when the await returns.
        var phases = new List<DownloadProgress>();
        await Package.DecryptAsync(package, zip, key, new Recorder(phases.Add));
        Assert.Equal(plain, File.ReadAllBytes(zip));
        Assert.All(phases, p => Assert.Equal("Decrypting", p.Phase));
        // The last report must mark the phase as finished at a fraction of 1.0.
        Assert.Equal(1.0, phases[^1].Fraction);

        var error = await Assert.ThrowsAsync<CalriRenApiException>(
            () => Package.DecryptAsync(package, zip, key.Reverse().ToArray()));
        Assert.Equal("This game's package couldn't be decrypted. Try installing it again.", error.Message);
    }
}

/// <summary>Reports on the caller's thread, so what a test reads is complete when the call returns.</summary>
public sealed class Recorder(Action<DownloadProgress> report) : IProgress<DownloadProgress>
{
    /// <summary>
    /// Each value reaches the action before Report returns; Progress&lt;T&gt; would post it to a
    /// captured context instead.
    /// </summary>
    public void Report(DownloadProgress value) => report(value);
}
