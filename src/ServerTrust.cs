using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalriRen.Core;

/// <summary>
/// The launcher's roots of trust: the server's RSA public key. It's baked in at build
/// time (from <c>keys/server_public_key.pem</c>), since its whole job is to stop us
/// trusting a key the server handed us.
/// </summary>
public sealed class ServerTrust
{
    /// <summary>
    /// A missing resource yields null here, not an exception, so the failure surfaces only when
    /// Embedded is read, with a message telling how to build the key in.
    /// </summary>
    private static readonly Lazy<ServerTrust?> _embedded = new(() =>
    {
        using var stream = typeof(ServerTrust).Assembly.GetManifestResourceStream("CalriRen.Core.server_public_key.pem");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return new ServerTrust(reader.ReadToEnd());
    });

    private readonly RSA _rsa;

    public ServerTrust(string publicKeyPem)
    {
        _rsa = RSA.Create();
        _rsa.ImportFromPem(publicKeyPem);
    }

    /// <summary>The key this launcher was built with, or an explanation if it wasn't.</summary>
    public static ServerTrust Embedded => _embedded.Value
        ?? throw new CalriRenApiException(
            "This launcher was built without the server's public key. " +
            "Run server\\setup.bat (or `manage.py photon_keys`), then rebuild the launcher.");

    /// <summary>Is <paramref name="data"/> what the server's key signed?</summary>
    public bool Verify(byte[] data, string signatureBase64)
    {
        try
        {
            // Only SHA-256 with PKCS#1 v1.5 padding is accepted; a signature made with PSS or
            // another hash fails to verify.
            return _rsa.VerifyData(data, Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Check a build's manifest and return it — or say why we won't: it isn't signed, the
    /// signature doesn't match, or it belongs to a different game or a different protocol.
    /// The manifest is verified against the exact bytes that were signed, then parsed.
    /// </summary>
    public BuildManifest VerifyBuild(string expectedSlug, BuildDto build)
    {
        if (string.IsNullOrEmpty(build.Manifest) || string.IsNullOrEmpty(build.Signature))
            throw new CalriRenApiException(
                "This build isn't signed. Re-publish it with the current server.");

        // These UTF-8 bytes are both what is verified and what is parsed, so the parsed manifest
        // is exactly the signed one.
        var data = Encoding.UTF8.GetBytes(build.Manifest);
        if (!Verify(data, build.Signature))
            throw new CalriRenApiException(
                "This build's signature is invalid. It may have been tampered with.");

        var manifest = JsonSerializer.Deserialize<BuildManifest>(data, Json.Options)
            ?? throw new CalriRenApiException("Build manifest is empty.");

        // Checked after verification, since an unsigned Format value would mean nothing.
        if (manifest.Format != 1)
            throw new CalriRenApiException(
                "This build needs a newer version of CalriRen.");
        // Stops a validly signed manifest for one game being served as another game's build.
        if (manifest.Game != expectedSlug)
            throw new CalriRenApiException(
                "This build belongs to a different game.");
        // A build can't run without its executable, so a manifest that doesn't name one is
        // refused outright rather than left to fail for the player later.
        if (string.IsNullOrEmpty(manifest.ExePath) || !manifest.Files.ContainsKey(manifest.ExePath))
            throw new CalriRenApiException(
                "Build manifest is missing its executable.");

        return manifest;
    }
}
