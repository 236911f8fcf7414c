/*
 * Wraps a catalogue entry and an optional local install record so a UI can bind to derived texts
 * and one primary action. Most display properties are recomputed from those two fields on every
 * read. Update, SetInstalled and MarkOwned change the backing data and then raise a refresh for
 * every property. The busy, progress, busy-text and confirm-armed values are UI state kept here.
 * Setting one of them to a new value raises its own name and then a refresh for every property,
 * because Action, ActionText and BadgeText depend on them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalriRen.Core;

/// <summary>Display-side wrapper around a catalogue entry + local install state.</summary>
public sealed class GameItem : INotifyPropertyChanged
{
    private GameDto _dto;
    private InstalledGame? _installed;
    private bool _isBusy;
    private double _progress;
    private string _busyText = "";
    private bool _confirmArmed;

    public GameItem(GameDto dto, InstalledGame? installed) { _dto = dto; _installed = installed; }

    public GameDto Dto => _dto;
    public string Slug => _dto.Slug;
    public string Title => _dto.Title;
    public string Tagline => _dto.Tagline;
    public string Description => _dto.Description;
    public string Developer => _dto.Developer;
    public string Genre => string.IsNullOrEmpty(_dto.Genre) ? "Arcade" : _dto.Genre;
    public string AccentColor => string.IsNullOrEmpty(_dto.AccentColor) ? "#FF2BF0" : _dto.AccentColor;
    public string? CoverUrl => _dto.CoverUrl;
    /// <summary>
    /// Falls back to the cover image when the entry has no separate hero image.
    /// </summary>
    public string? HeroUrl => _dto.HeroUrl ?? _dto.CoverUrl;
    public bool HasCover => !string.IsNullOrEmpty(_dto.CoverUrl);
    public bool Featured => _dto.Featured;
    public bool Owned => _dto.Owned;
    public bool IsInstalled => _installed is not null;
    public InstalledGame? Installed => _installed;

    /// <summary>
    /// A MaxPlayers of 4 gives "1–4 PLAYERS"; 0 or 1 both give the single-player text.
    /// </summary>
    public string PlayersText => _dto.MaxPlayers > 1 ? $"1–{_dto.MaxPlayers} PLAYERS" : "1 PLAYER";
    public string RecoilText => _dto.SupportsRecoil ? "RECOIL SUPPORT" : "";
    /// <summary>
    /// Cents are divided as decimal and formatted with the en-US currency pattern whatever the
    /// machine's culture, so 1499 shows as "$14.99".
    /// </summary>
    public string PriceText => _dto.PriceCents == 0 ? "FREE" : (_dto.PriceCents / 100m).ToString("C", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    /// <summary>
    /// The null-forgiving CurrentBuild access is sound here because UpdateAvailable already
    /// required a non-null build.
    /// </summary>
    public string VersionText => _installed is not null && UpdateAvailable
        ? $"v{_installed.Version} installed · v{_dto.CurrentBuild!.Version} available"
        : _installed is not null
            ? $"v{_installed.Version} installed"
            : _dto.CurrentBuild is not null ? $"v{_dto.CurrentBuild.Version} · {FormatSize(_dto.CurrentBuild.SizeBytes)}"
            : "No build yet";

    /// <summary>
    /// Versions are compared as plain strings, so any difference, including an older server build,
    /// counts as an update.
    /// </summary>
    public bool UpdateAvailable => _installed is not null && _dto.CurrentBuild is not null
                                   && _dto.CurrentBuild.Version != _installed.Version;

    public string PlayTimeText
    {
        get
        {
            // Stays empty until a play session has been recorded.
            if (_installed?.LastPlayedAt is null) return "";
            var total = _installed.TotalPlayTime;
            // Hours use TotalHours, so 26h 5m shows as "26h 5m". Under an hour, Minutes is clamped
            // to at least 1, so a 30-second session shows "1m".
            var dur = total.TotalHours >= 1
                ? $"{(int)total.TotalHours}h {total.Minutes}m"
                : $"{Math.Max(1, total.Minutes)}m";
            return $"Played {dur} · last {_installed.LastPlayedAt.Value.LocalDateTime:MMM d}";
        }
    }

    public PrimaryAction Action
    {
        get
        {
            // The order decides precedence: busy overrides everything, and ownership is checked
            // before updates. An outdated install shows Update rather than Play. ComingSoon
            // applies only to an owned, uninstalled game with no build.
            if (_isBusy) return PrimaryAction.Busy;
            if (!Owned) return _dto.PriceCents == 0 ? PrimaryAction.Get : PrimaryAction.Buy;
            if (UpdateAvailable) return PrimaryAction.Update;
            if (_installed is not null) return PrimaryAction.Play;
            if (_dto.CurrentBuild is null) return PrimaryAction.ComingSoon;
            return PrimaryAction.Install;
        }
    }

    /// <summary>
    /// Only the Buy label reacts to ConfirmArmed, switching to the second-shoot prompt that repeats
    /// the price.
    /// </summary>
    public string ActionText => Action switch
    {
        PrimaryAction.Get       => "GET · FREE",
        PrimaryAction.Buy       => _confirmArmed ? "SHOOT AGAIN TO PAY " + PriceText : "BUY · " + PriceText,
        PrimaryAction.Install   => "INSTALL",
        PrimaryAction.Update    => "UPDATE",
        PrimaryAction.Play      => "PLAY",
        PrimaryAction.Busy      => _busyText,
        _                       => "COMING SOON",
    };

    public string BadgeText => Action switch
    {
        PrimaryAction.Get       => "FREE",
        PrimaryAction.Buy       => PriceText,
        PrimaryAction.Install   => "OWNED",
        PrimaryAction.Update    => "UPDATE",
        PrimaryAction.Play      => "INSTALLED",
        PrimaryAction.Busy      => $"{(int)(_progress * 100)}%",
        _                       => "SOON",
    };

    /// <summary>
    /// Set raises this property's name, then RaiseAll refreshes the derived action and badge texts.
    /// </summary>
    public bool IsBusy { get => _isBusy; set { if (Set(ref _isBusy, value)) RaiseAll(); } }

    public double Progress { get => _progress; set { if (Set(ref _progress, value)) RaiseAll(); } }

    public string BusyText { get => _busyText; set { if (Set(ref _busyText, value)) RaiseAll(); } }

    /// <summary>Paid games need a second shoot within the confirm window; the button says so.</summary>
    public bool ConfirmArmed { get => _confirmArmed; set { if (Set(ref _confirmArmed, value)) RaiseAll(); } }

    public void Update(GameDto dto, InstalledGame? installed)
    {
        _dto = dto;
        _installed = installed;
        RaiseAll();
    }

    public void SetInstalled(InstalledGame? installed) { _installed = installed; RaiseAll(); }

    /// <summary>
    /// Sets Owned on the shared GameDto instance itself, so other holders of that object see the
    /// change too.
    /// </summary>
    public void MarkOwned() { _dto.Owned = true; RaiseAll(); }

    /// <summary>
    /// Uses binary units, so 5,000,000 bytes is about 4.77 MiB and prints as "5 MB". Gigabytes keep
    /// one decimal place; smaller units are whole numbers.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.0} GB"
         : bytes >= 1024L * 1024 ? $"{bytes / (1024.0 * 1024):0} MB"
         : bytes >= 1024L ? $"{bytes / 1024.0:0} KB"
         : $"{bytes} B";

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Unchanged values return false and raise nothing, which also stops the caller's RaiseAll.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// An empty property name signals, by INotifyPropertyChanged convention, that all properties
    /// changed.
    /// </summary>
    private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
