using System.Collections.ObjectModel;
using System.Diagnostics;

namespace CalriRen.Core;

/// <summary>
/// The launcher's whole job as one object the UI talks to: sign in, browse, buy, install,
/// run. Everything it touches off the main thread is async, and progress is reported through
/// plain <see cref="IProgress{T}"/>.
/// </summary>
public sealed class StoreService : IDisposable
{
    public LauncherSettings Settings { get; }
    public CalriRenApi Api { get; }
    public InstallManager Installs { get; }

    public ObservableCollection<GameItem> Games { get; } = new();

    /// <summary>True once the server has answered the last catalogue request.</summary>
    public bool IsConnected { get; private set; }
    public string? LastError { get; private set; }

    public StoreService(LauncherSettings settings, HttpMessageHandler? handler = null,
        string? hardwareId = null, Func<ServerTrust>? trust = null)
    {
        Settings = settings;
        Api = new CalriRenApi(settings, handler, hardwareId);
        Installs = new InstallManager(settings, Api, trust);
        // Re-raised from the service so the UI subscribes in one place; the handler is never
        // detached, which holds only because Api lives exactly as long as this object.
        Api.SignedOut += reason => SignedOut?.Invoke(reason);
    }

    public bool IsSignedIn => Api.IsSignedIn;
    public string? Username => Settings.Username;

    /// <summary>The server threw our session away — reason is what the player should see.</summary>
    public event Action<string>? SignedOut;

    /// <summary>The games the player owns, which is what the Library page is about.</summary>
    public IEnumerable<GameItem> Library => Games.Where(g => g.Owned);

    // ---- account --------------------------------------------------------

    public async Task SignInAsync(string usernameOrEmail, string password,
        CancellationToken ct = default)
    {
        await Api.SignInAsync(usernameOrEmail, password, ct);
        // Ownership depends on who is signed in, so the catalogue is reloaded after every account
        // change.
        await RefreshAsync(ct);
    }

    public async Task RegisterAsync(string username, string email, string password,
        CancellationToken ct = default)
    {
        await Api.RegisterAsync(username, email, password, ct);
        await RefreshAsync(ct);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        await Api.SignOutAsync(ct);
        await RefreshAsync(ct);
    }

    /// <summary>Ask the server for a phone sign-in code.</summary>
    public Task<DeviceCodeStart> StartPhoneSignInAsync(CancellationToken ct = default)
        => Api.StartDeviceCodeAsync(ct);

    /// <summary>One round-trip on the code from <see cref="StartPhoneSignInAsync"/>. On
    /// approval the library is refreshed before we say so.</summary>
    public async Task<DeviceCodePoll> PollPhoneSignInAsync(string deviceCode,
        CancellationToken ct = default)
    {
        var poll = await Api.PollDeviceCodeAsync(deviceCode, ct);
        // Only "approved" triggers a refresh; any other status is returned to the caller, which
        // decides whether to poll again.
        if (poll.Status == "approved")
            await RefreshAsync(ct);
        return poll;
    }

    public Task<AccountInfo> GetAccountAsync(CancellationToken ct = default)
        => Api.GetAccountAsync(ct);

    // ---- games ----------------------------------------------------------

    /// <summary>Games worth showing first: the featured ones.</summary>
    public IEnumerable<GameItem> Featured => Games.Where(g => g.Featured);

    /// <summary>
    /// Pull the catalogue, and check each game's install against the disk so the UI knows
    /// what's actually there.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        List<GameDto> dtos;
        try
        {
            dtos = await Api.GetGamesAsync(ct);
            IsConnected = true;
            LastError = null;
        }
        catch (CalriRenApiException ex)
        {
            // On failure the list is emptied rather than left stale, so nothing shown claims
            // ownership or install state the server didn't just confirm.
            IsConnected = false;
            LastError = ex.Message;
            Games.Clear();
            return;
        }

        // Existing items are kept and updated by slug so bindings to them survive a refresh.
        // Duplicate slugs in Games would throw here.
        var bySlug = Games.ToDictionary(g => g.Slug);
        var list = new List<GameItem>();
        foreach (var dto in dtos)
        {
            if (bySlug.TryGetValue(dto.Slug, out var existing))
            {
                existing.Update(dto, Installs.Get(dto.Slug));
                list.Add(existing);
            }
            else
            {
                list.Add(new GameItem(dto, Installs.Get(dto.Slug)));
            }
        }

        // Rebuilt in server order; games the server no longer lists drop out.
        Games.Clear();
        foreach (var g in list) Games.Add(g);
    }

    // ---- acquiring ------------------------------------------------------

    /// <summary>Claim a game onto the account (free ones; the server refuses the rest).</summary>
    public async Task AcquireAsync(GameItem game, CancellationToken ct = default)
    {
        await Api.AcquireAsync(game.Slug, ct);
        // Ownership is set locally instead of refreshing the whole catalogue.
        game.MarkOwned();
    }

    // ---- install / update / uninstall ----------------------------------

    /// <summary>
    /// Download (or update) a game. The game item is told what to show — the
    /// phase and its percentage — so the page needs no string plumbing.
    /// </summary>
    public async Task InstallAsync(GameItem game, CancellationToken ct = default)
    {
        game.IsBusy = true;
        game.Progress = 0;
        game.BusyText = "STARTING…";

        try
        {
            // Progress raises its callback on the context captured here, so the game item is
            // updated on the UI thread when called from it.
            var progress = new Progress<DownloadProgress>(p =>
            {
                game.Progress = p.Fraction;
                game.BusyText = p.Phase switch
                {
                    "Downloading" => $"DOWNLOADING {(int)(p.Fraction * 100)}%",
                    "Decrypting" => $"DECRYPTING {(int)(p.Fraction * 100)}%",
                    "Verifying files" => $"VERIFYING {(int)(p.Fraction * 100)}%",
                    _ => p.Phase.ToUpperInvariant() + "…",
                };
            });

            var installed = await Installs.InstallAsync(game.Dto, progress, ct);
            game.SetInstalled(installed);
        }
        finally
        {
            // Cleared even on failure or cancellation so the button doesn't stay stuck busy.
            game.IsBusy = false;
            game.BusyText = "";
        }
    }

    public void Uninstall(GameItem game)
    {
        Installs.Uninstall(game.Slug);
        game.SetInstalled(null);
    }

    // ---- launching ------------------------------------------------------

    /// <summary>
    /// Launch an installed game: re-check its files, get a launch license, run it,
    /// and record the session. <paramref name="onStarting"/> is called just before the
    /// game starts; <paramref name="onStarted"/> hands over the running process.
    /// </summary>
    public async Task PlayAsync(GameItem game, Action? onStarting = null,
        Action<Process>? onStarted = null, CancellationToken ct = default)
    {
        var installed = game.Installed
            ?? throw new CalriRenApiException(game.Title + " isn't installed.");

        // The EXE is checked against the manifest on every launch. A mismatch means
        // the install changed under us — make the player repair it.
        if (!await InstallManager.VerifyExecutableAsync(installed, ct))
            throw new CalriRenApiException(
                game.Title + "'s files have changed. Uninstall and install it again.");

        // The licence is requested only after the executable check passes, and for the installed
        // version, not the latest.
        var license = await Api.GetLaunchLicenseAsync(game.Slug, installed.Version, ct);

        // Called before the clock starts, so time spent here isn't counted as play.
        onStarting?.Invoke();
        var started = DateTimeOffset.Now;
        var elapsed = await GameRunner.RunAsync(installed, license, onStarted, ct);
        // Not reached if RunAsync throws, so that session goes unrecorded.
        Installs.RecordPlay(game.Slug, started, elapsed);

        // Re-read so the item shows the playtime just recorded.
        game.SetInstalled(Installs.Get(game.Slug));
    }

    public void Dispose() => Api.Dispose();
}

/// <summary>What the primary button on a game page should say and do.</summary>
public enum PrimaryAction
{
    Get,
    Buy,
    Install,
    Update,
    Play,
    Busy,
    ComingSoon,
}
