namespace CalriRen.Core;

/// <summary>A failure whose message is meant for the player.</summary>
public sealed class CalriRenApiException(string message) : Exception(message);
