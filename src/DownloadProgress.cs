namespace CalriRen.Core;

/// <summary>How far one phase of an install has come.</summary>
public sealed record DownloadProgress(long Done, long Total, string Phase)
{
    public double Fraction => Total > 0 ? (double)Done / Total : 0;
}
