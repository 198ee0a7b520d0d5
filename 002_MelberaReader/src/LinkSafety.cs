namespace Melbera.Reader;

public sealed record LinkAddress(
    string Original,
    System.Uri? Uri,
    string? Domain,
    string? BlockReason,
    string[] Warnings)
{
    /// <summary>
    /// Allowed needs both a parsed Uri and no BlockReason; warnings never block.
    /// </summary>
    public bool Allowed => Uri is not null && BlockReason is null;
}

public sealed record LinkCheck(LinkVerdict Verdict, string Message, bool HasAddress = false);
