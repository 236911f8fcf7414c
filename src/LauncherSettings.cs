using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalriRen.Core;

public sealed class LauncherSettings
{
    public string ServerUrl { get; set; } = "http://localhost:8000";

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// Pre-rebrand directory (%LOCALAPPDATA%\GearBox), migrated on first run
    /// so the settings and installed-game manifest carry over.
    /// </summary>
    public static string LegacyDataDir => Path.Combine(LocalAppData, "GearBox");

    /// <summary>
    /// Moves the legacy data directory to the new location when no data
    /// exists there yet, and rewrites the absolute paths stored in its
    /// settings and installed-game manifests. Returns where data lives now.
    /// </summary>
    public static string MigrateLegacyDataDir(string legacyDir, string targetDir)
    {
        // The manifests serialize through JsonSerializer, so embedded paths
        // are stored JSON-escaped; match them in that form.
        static string Escaped(string path)
        {
            // Serialize adds surrounding quotes; the slice removes the first and last character.
            var json = JsonSerializer.Serialize(path, Json.Options); // quoted, escaped (\\)
            return json[1..^1];
        }

        // Never overwrites existing new data; with nothing to migrate the new location is used.
        if (Directory.Exists(targetDir) || !Directory.Exists(legacyDir)) return targetDir;

        try { Directory.Move(legacyDir, targetDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The folder couldn't be moved; keep using the legacy location.
            return legacyDir;
        }

        foreach (var manifest in new[] { "settings.json", "installed.json" })
        {
            var file = Path.Combine(targetDir, manifest);
            if (File.Exists(file))
            {
                var text = File.ReadAllText(file);
                // Plain text replacement of the escaped old path, so any other text containing it
                // is rewritten too.
                File.WriteAllText(file, text.Replace(Escaped(legacyDir), Escaped(targetDir)));
            }
        }
        return targetDir;
    }

    /// <summary>Empty means the Games folder in the data directory.</summary>
    public string InstallRoot { get; set; } = "";

    public string DeviceName { get; set; } = Environment.MachineName;

    public bool ShowCrosshair { get; set; } = true;

    public bool PlaySounds { get; set; } = true;

    public bool RightClickIsBack { get; set; } = true;

    /// <summary>Seconds a paid game's Buy prompt stays armed after the first shoot.</summary>
    public double ConfirmWindowSeconds { get; set; } = 4.0;

    /// <summary>CalriRen's own directory; %LOCALAPPDATA%\CalriRen by default.</summary>
    public static string DefaultDataDir => Path.Combine(LocalAppData, "CalriRen");

    private string _dataDir = DefaultDataDir;

    [JsonIgnore] public string DataDir => _dataDir;
    [JsonIgnore] public string SettingsPath => Path.Combine(_dataDir, "settings.json");
    [JsonIgnore] public string InstalledManifestPath => Path.Combine(_dataDir, "installed.json");

    public static LauncherSettings Load(string? dataDir = null)
    {
        // Migration runs only when no data directory is passed in.
        dataDir ??= MigrateLegacyDataDir(LegacyDataDir, DefaultDataDir);
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "settings.json");
        LauncherSettings settings;
        try
        {
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Json.Options) ?? new()
                : new();
        }
        catch (JsonException) { settings = new(); }

        // Set after deserialising because DataDir is excluded from JSON and would otherwise stay
        // at the default.
        settings._dataDir = dataDir;

        // Any stored token not 64 characters long is cleared along with the username.
        if (settings.Token is { } storedToken && storedToken.Length != 64)
        {
            // A token of unexpected length is discarded; the user signs in again.
            settings.Token = null;
            settings.Username = null;
        }
        if (string.IsNullOrWhiteSpace(settings.InstallRoot)) settings.InstallRoot = Path.Combine(dataDir, "Games");
        // Trailing slashes are removed so callers can append paths with a single "/".
        settings.ServerUrl = settings.ServerUrl.TrimEnd('/');
        // Saving on every load writes back the normalised values and defaults.
        settings.Save();
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(_dataDir);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, Json.Options));
    }

    public string? Token { get; set; }
    public string? Username { get; set; }
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
