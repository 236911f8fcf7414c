namespace CalriRen.Core;

/// <summary>The signed description of one build, parsed only after ServerTrust has verified it.</summary>
public sealed class BuildManifest
{
    public int Format { get; set; }
    public string Game { get; set; } = "";
    public string Version { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string LaunchArgs { get; set; } = "";
    /// <summary>Relative path, with '/', to the file's SHA-256 in hex.</summary>
    public Dictionary<string, string> Files { get; set; } = new();
    /// <summary>Hash of the sealed .gbx package as downloaded.</summary>
    public string PackageSha256 { get; set; } = "";
    /// <summary>Hash of the zip once decrypted.</summary>
    public string PlainSha256 { get; set; } = "";
}
