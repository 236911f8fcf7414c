using System.Security.Cryptography;

namespace CalriRen.Core;

/// <summary>
/// A sealed .gbx package: a 16-byte IV followed by the build's zip, encrypted with
/// AES-256-CBC and PKCS#7 padding under the build's content key.
/// </summary>
public static class Package
{
    public static async Task DecryptAsync(string packagePath, string zipPath, byte[] key,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        try
        {
            await using var input = File.OpenRead(packagePath);
            var iv = new byte[16];
            await input.ReadExactlyAsync(iv, ct);
            using var aes = Aes.Create();
            await using var output = File.Create(zipPath);
            await using var plain = new CryptoStream(output, aes.CreateDecryptor(key, iv), CryptoStreamMode.Write);
            await CopyAsync(input, plain, input.Length - iv.Length, "Decrypting", progress, ct);
            await plain.FlushFinalBlockAsync(ct);
        }
        catch (CryptographicException)
        {
            throw new CalriRenApiException("This game's package couldn't be decrypted. Try installing it again.");
        }
    }

    /// <summary>Copies a stream, reporting <paramref name="phase"/> by bytes copied.</summary>
    internal static async Task CopyAsync(Stream input, Stream output, long total, string phase,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            progress?.Report(new DownloadProgress(done, Math.Max(total, done), phase));
        }
    }
}
