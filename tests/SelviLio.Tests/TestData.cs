using System.Runtime.CompilerServices;

// The app keeps its state in statics (AppState, SettingsStore.Current), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelviLio.Tests;

/// <summary>
/// Points the app's data folders (LocalApplicationData, MyVideos) at a temporary folder before any
/// test runs, so no test reads or writes the user's own. .NET takes them from XDG_DATA_HOME and
/// HOME on Linux.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "selvilio-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        // .NET gives "" for a special folder that does not exist yet, which would turn the app's data
        // paths relative to the working folder.
        Directory.CreateDirectory(Path.Combine(Root, "data", "SelviLio"));
        Directory.CreateDirectory(Path.Combine(Root, "Videos"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    /// <summary>The app's data folder, as the app computes it.</summary>
    public static string AppDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio");
}
