/*
 * Holds the build metadata fields: version, launch target, size, hashes, release notes, manifest
 * and signature.
 */
namespace CalriRen.Core;

public sealed class BuildDto
{
    public string Version { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string LaunchArgs { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string Manifest { get; set; } = "";
    public string Signature { get; set; } = "";
}
