namespace CalriRen.Core;

public sealed class AccountInfo
{
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
}

/// <summary>A phone sign-in code: the player enters UserCode at VerificationUrl.</summary>
public sealed class DeviceCodeStart
{
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUrl { get; set; } = "";
    /// <summary>Seconds to wait between polls.</summary>
    public int Interval { get; set; }
}

public sealed class DeviceCodePoll
{
    /// <summary>"pending", "approved" or "expired".</summary>
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public string? Username { get; set; }
}
