namespace SelviLio.Services;

public static class AppInfo
{
    public const string Version = "1.0.52";
}

/// <summary>
/// Numeric values are explicit so stored or compared codes keep their meaning.
/// </summary>
public enum ProviderIssue
{
    Active = 0,
    StreamOnly = 1,
    Expired = 2,
    Unauthorized = 3,
    Offline = 4,
    RawM3u = 5,
    NoProvider = 6,
}
