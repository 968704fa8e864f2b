namespace SelviLio.Services;

/// <summary>The IPTV provider's own web panel, whose address the device check hands out.</summary>
public static class ProviderPanel
{
    public static bool Available => Uri.TryCreate(AppState.ProviderPanelUrl, UriKind.Absolute, out _);

    public static async void Open()
    {
        if (Uri.TryCreate(AppState.ProviderPanelUrl, UriKind.Absolute, out var u))
            await Windows.System.Launcher.LaunchUriAsync(u);
    }
}
