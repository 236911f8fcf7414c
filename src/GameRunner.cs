/*
 * Starts an installed game and puts the licence into two environment variables that both carry the
 * same value. It passes the started Process to an optional callback, awaits exit, and returns the
 * elapsed run time.
 */
using System.Diagnostics;

namespace CalriRen.Core;

/// <summary>Launches an installed game and waits for it to exit.</summary>
public static class GameRunner
{
    public const string LicenseVariable = "PHOTON_LICENSE";
    public const string LegacyLicenseVariable = "GEARBOX_LICENSE";

    /// <summary>
    /// The licence is passed via the environment rather than argv so it
    /// doesn't appear in process listings.
    /// </summary>
    public static async Task<TimeSpan> RunAsync(
        InstalledGame game, string license,
        Action<Process>? onStarted = null, CancellationToken ct = default)
    {
        var exe = game.FullExePath;
        if (!File.Exists(exe))
            throw new CalriRenApiException($"Can't find {game.ExePath}. Try reinstalling {game.Title}.");

        // With UseShellExecute off, batch scripts cannot be started directly, so they run through
        // the ComSpec interpreter. The outer quotes keep the quoted exe path intact for cmd /c.
        bool viaCmd = Path.GetExtension(exe).ToLowerInvariant() is ".cmd" or ".bat";
        var psi = new ProcessStartInfo
        {
            FileName = viaCmd ? Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe" : exe,
            Arguments = viaCmd ? $"/c \"\"{exe}\" {game.LaunchArgs}\"" : game.LaunchArgs ?? "",
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        psi.Environment[LicenseVariable] = license;
        psi.Environment[LegacyLicenseVariable] = license;

        // The stopwatch starts before Process.Start, so the returned duration includes startup
        // time.
        var started = Stopwatch.StartNew();
        var process = Process.Start(psi) ?? throw new CalriRenApiException(game.Title + " failed to start.");
        try
        {
            onStarted?.Invoke(process);
            // Cancelling throws from the wait but leaves the game running; only the Process handle
            // is disposed.
            await process.WaitForExitAsync(ct);
            return started.Elapsed;
        }
        finally
        {
            process.Dispose();
        }
    }
}
