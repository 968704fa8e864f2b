/*
 * Keeps the saved provider as JSON in provider.json under the SelviLio folder in
 * LocalApplicationData; loading treats a missing or unreadable file as no provider.
 */
using System.Text.Json;
namespace SelviLio.Services;

/// <summary>
/// File-backed persistence: a JSON file in LocalAppData.
/// </summary>
public static class LocalStore
{
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
    private static string ProviderFile => Path.Combine(Dir, "provider.json");

    public static Models.Provider? LoadProvider()
    {
        try
        {
            // A corrupt or unreadable file ends in the catch and returns null, so callers see it
            // like an absent file.
            return File.Exists(ProviderFile)
                ? JsonSerializer.Deserialize<Models.Provider>(File.ReadAllText(ProviderFile))
                : null;
        }
        catch { return null; }
    }

    public static void SaveProvider(Models.Provider p)
    {
        // The folder may not exist on the first save; unlike load and clear, write errors here
        // reach the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(ProviderFile, JsonSerializer.Serialize(p));
    }

    public static void ClearProvider()
    {
        try { if (File.Exists(ProviderFile)) File.Delete(ProviderFile); }
        catch { }
    }
}
