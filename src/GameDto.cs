/*
 * Holds one catalogue entry's fields; text fields default to empty strings, while the image links
 * and the current build stay null when the server leaves them out.
 */
namespace CalriRen.Core;

/// <summary>One catalogue entry as the server sends it.</summary>
public sealed class GameDto
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Tagline { get; set; } = "";
    public string Description { get; set; } = "";
    public string Developer { get; set; } = "";
    public string Genre { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public string? CoverUrl { get; set; }
    public string? HeroUrl { get; set; }
    public bool Featured { get; set; }
    /// <summary>Whether the signed-in player holds the game.</summary>
    public bool Owned { get; set; }
    public int MaxPlayers { get; set; }
    public bool SupportsRecoil { get; set; }
    public long PriceCents { get; set; }
    /// <summary>
    /// Null when the entry carries no build, so check it before reading build details.
    /// </summary>
    public BuildDto? CurrentBuild { get; set; }
}
