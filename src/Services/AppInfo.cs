namespace SelviLio.Services;

public static class AppInfo
{
    public const string Version = "1.0.52";
    /// <summary>"store" for the app-store build, "site" for the website installer; this is the site build.</summary>
    public const string Distribution = "site";
    public static bool IsStore => Distribution == "store";
}

