using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalriRen.Core;

/// <summary>
/// Downloads a signed build from the server, verifies it against the trusted
/// signing key, decrypts it, and unpacks it into the library under
/// Games/&lt;slug&gt;/&lt;version&gt;/.
///
/// The previous version's folder is removed only after the new one is
/// verified and in place.
/// </summary>
public sealed class InstallManager
{
    private readonly LauncherSettings _settings;
    private readonly CalriRenApi _api;
    private readonly Func<ServerTrust> _trust;
    private Dictionary<string, InstalledGame> _installed;
    private readonly object _lock = new();

    public InstallManager(LauncherSettings settings, CalriRenApi api,
                          Func<ServerTrust>? trust = null)
    {
        _settings = settings;
        _api = api;
        // Defaults to the embedded trust root when no provider is given.
        _trust = trust ?? (() => ServerTrust.Embedded);
        _installed = LoadManifest();
    }

    public IReadOnlyCollection<InstalledGame> Installed { get { lock (_lock) return _installed.Values.ToList(); } }

    public InstalledGame? Get(string slug) { lock (_lock) return _installed.TryGetValue(slug, out var g) ? g : null; }

    public async Task<InstalledGame> InstallAsync(
        GameDto game, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        if (game.CurrentBuild is not { } build)
            throw new CalriRenApiException(game.Title + " doesn't have a build yet.");

        // Check the build's signed manifest before downloading anything.
        var manifest = _trust().VerifyBuild(game.Slug, build);

        var downloads = Path.Combine(_settings.DataDir, "Downloads");
        Directory.CreateDirectory(downloads);
        // Version text comes from the manifest and is sanitised so it cannot add path separators
        // to file or folder names.
        var stem = $"{game.Slug}-{Sanitize(manifest.Version)}";
        var packagePath = Path.Combine(downloads, stem + ".gbx");
        var zipPath = Path.Combine(downloads, stem + ".zip");

        var gameRoot = Path.Combine(_settings.InstallRoot, game.Slug);
        var targetDir = Path.Combine(gameRoot, Sanitize(manifest.Version));
        // Staging sits beside the target so Directory.Move stays on one volume.
        var stagingDir = targetDir + ".partial";

        try
        {
            // 1. Download the sealed package and verify its hash BEFORE
            //    decrypting anything (hash-then-decrypt).
            await _api.DownloadPackageAsync(game.Slug, manifest.Version, packagePath, progress, ct);
            progress?.Report(new DownloadProgress(0, 1, "Verifying"));
            if (!HashEquals(await Sha256Async(packagePath, ct), manifest.PackageSha256))
                throw new CalriRenApiException("Download was corrupted. Try again.");

            //    Fetch the content key, decrypt, and wipe the key afterwards.
            var key = await _api.GetContentKeyAsync(game.Slug, manifest.Version, ct);
            // The key is zeroed even when decryption throws.
            try { await Package.DecryptAsync(packagePath, zipPath, key, progress, ct); }
            finally { CryptographicOperations.ZeroMemory(key); }
            TryDeleteFile(packagePath);

            // Hashing both the sealed and plain forms means a wrong key or decrypt fault is caught
            // before extraction.
            if (!HashEquals(await Sha256Async(zipPath, ct), manifest.PlainSha256))
                throw new CalriRenApiException("Decrypted build doesn't match its signature.");

            // 2. Extract into a staging folder so a crash mid-way can never
            //    leave a half-game looking installed.
            progress?.Report(new DownloadProgress(0, 1, "Installing"));
            // Leftover staging from an earlier failed run is cleared so stale files cannot pass
            // file verification.
            if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
            await Task.Run(() => SafeExtract(zipPath, stagingDir), ct);
            TryDeleteFile(zipPath);

            await VerifyFilesAsync(stagingDir, manifest, progress, ct);

            // 3. Move into place, drop the old version's files.
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, recursive: true);
            Directory.Move(stagingDir, targetDir);

            // Play history carries over from whichever version was installed before.
            var previous = Get(game.Slug);
            var entry = new InstalledGame
            {
                Slug = game.Slug,
                Title = game.Title,
                Version = manifest.Version,
                InstallDir = targetDir,
                ExePath = manifest.ExePath,
                LaunchArgs = manifest.LaunchArgs,
                ExeSha256 = manifest.Files[manifest.ExePath],
                AccentColor = game.AccentColor,
                CoverUrl = game.CoverUrl,
                InstalledAt = DateTimeOffset.Now,
                LastPlayedAt = previous?.LastPlayedAt,
                TotalPlayTime = previous?.TotalPlayTime ?? TimeSpan.Zero,
            };
            lock (_lock) _installed[game.Slug] = entry;
            SaveManifest();

            // Old versions are removed only after the new manifest is saved, so a failure here
            // leaves stray folders, never a broken entry.
            foreach (var oldDir in Directory.GetDirectories(gameRoot))
                if (!PathsEqual(oldDir, targetDir)) TryDeleteDirectory(oldDir);

            return entry;
        }
        finally
        {
            TryDeleteFile(packagePath);
            TryDeleteFile(zipPath);
            TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>
    /// Every shipped file must match the signed manifest, and the folder must
    /// contain exactly those files — extras could shadow a DLL.
    /// </summary>
    private static async Task VerifyFilesAsync(
        string dir, BuildManifest manifest, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var root = Path.GetFullPath(dir);
        // Relative paths are normalised to forward slashes and compared case-insensitively to
        // match manifest keys on Windows.
        var actual = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Equal counts plus every manifest key present means the sets are identical; an extra or
        // missing file fails.
        if (actual.Count != manifest.Files.Count || !manifest.Files.Keys.All(actual.Contains))
            throw new CalriRenApiException("Installed files don't match the signed build.");

        var done = 0;
        foreach (var (rel, sha) in manifest.Files)
        {
            if (!HashEquals(await Sha256Async(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)), ct), sha))
                throw new CalriRenApiException($"{rel} failed verification.");
            progress?.Report(new DownloadProgress(++done, manifest.Files.Count, "Verifying files"));
        }
    }

    /// <summary>
    /// Launch-time re-check that the game's executable still matches the hash
    /// recorded at install. Returns false when no hash was recorded or the
    /// file is missing.
    /// </summary>
    public static async Task<bool> VerifyExecutableAsync(InstalledGame game, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(game.ExeSha256) || !File.Exists(game.FullExePath)) return false;
        return HashEquals(await Sha256Async(game.FullExePath, ct), game.ExeSha256);
    }

    // Same-length + fixed-time comparison of hex hashes.
    private static bool HashEquals(string a, string b)
        => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(
               System.Text.Encoding.ASCII.GetBytes(a.ToLowerInvariant()),
               System.Text.Encoding.ASCII.GetBytes(b.ToLowerInvariant()));

    public void Uninstall(string slug)
    {
        // Unknown slugs return without touching disk.
        lock (_lock) { if (!_installed.Remove(slug, out _)) return; }
        SaveManifest();
        // Deletes the whole slug folder, every version.
        TryDeleteDirectory(Path.Combine(_settings.InstallRoot, slug));
    }

    public void RecordPlay(string slug, DateTimeOffset started, TimeSpan duration)
    {
        lock (_lock)
        {
            if (!_installed.TryGetValue(slug, out var g)) return;
            g.LastPlayedAt = started;
            // Entries are mutable shared objects; readers of Installed see this change without a
            // copy.
            g.TotalPlayTime += duration;
        }
        SaveManifest();
    }

    /// <summary>
    /// Extracts a .zip build, refusing path-traversal entries — the archive
    /// comes over the network even from a trusted server.
    /// </summary>
    public static void SafeExtract(string zipPath, string destinationDir)
    {
        // The trailing separator stops a sibling like "Games/x.partialevil" from passing the
        // prefix check.
        var root = Path.GetFullPath(destinationDir) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new CalriRenApiException("Unsafe path in build archive: " + entry.FullName);

            // Zip directory entries end in a slash and carry no data.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(dest);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private Dictionary<string, InstalledGame> LoadManifest()
    {
        try
        {
            if (File.Exists(_settings.InstalledManifestPath))
            {
                var list = JsonSerializer.Deserialize<List<InstalledGame>>(
                    File.ReadAllText(_settings.InstalledManifestPath), Json.Options) ?? [];
                // Drop entries whose files were removed out from under us.
                return list.Where(g => File.Exists(g.FullExePath)).ToDictionary(g => g.Slug);
            }
        }
        catch (JsonException) { }
        return new();
    }

    private void SaveManifest()
    {
        // Snapshot and write under the lock, so an older snapshot can't be written last;
        // sorted by title for a stable file.
        lock (_lock)
        {
            var snapshot = _installed.Values.OrderBy(g => g.Title).ToList();
            File.WriteAllText(_settings.InstalledManifestPath,
                JsonSerializer.Serialize(snapshot, Json.Options));
        }
    }

    private static string Sanitize(string s)
        => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private static bool PathsEqual(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                         Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                         StringComparison.OrdinalIgnoreCase);

    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { } }
}
