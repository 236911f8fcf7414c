/*
 * Records where one build of a game was installed, how to start it, a hash of its executable, and
 * its play history. JsonIgnore keeps the derived full path out of the saved data.
 */
using System.Text.Json.Serialization;

namespace CalriRen.Core;

/// <summary>One entry of installed.json.</summary>
public sealed class InstalledGame
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallDir { get; set; } = "";
    /// <summary>Relative to InstallDir, with '/' as the manifest writes it.</summary>
    public string ExePath { get; set; } = "";
    public string LaunchArgs { get; set; } = "";
    public string ExeSha256 { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public string? CoverUrl { get; set; }
    public DateTimeOffset InstalledAt { get; set; }
    public DateTimeOffset? LastPlayedAt { get; set; }
    public TimeSpan TotalPlayTime { get; set; }

    /// <summary>
    /// For example, InstallDir "/g/neon-drift/1.0.0" with ExePath "bin/run.sh" gives
    /// "/g/neon-drift/1.0.0/bin/run.sh", with backslashes on Windows.
    /// </summary>
    [JsonIgnore]
    public string FullExePath => Path.Combine(InstallDir, ExePath.Replace('/', Path.DirectorySeparatorChar));
}
