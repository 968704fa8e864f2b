using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;

namespace SelviLio.Services;

/// <summary>The Windows side of downloads: choosing the folder and playing a finished file.</summary>
public static class DownloadUi
{
    private static bool _chosen;   // a folder was chosen in this run

    /// <summary>Asks for the download folder the first time in a run, or every time when
    /// <paramref name="always"/>. False when the user cancels; then nothing should be queued.</summary>
    public static async Task<bool> ChooseFolderAsync(XamlRoot root, bool always)
    {
        if (_chosen && !always) return true;
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
        picker.FileTypeFilter.Add("*");
        // An unpackaged app's picker needs the window that owns it.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Main));
        var folder = await picker.PickSingleFolderAsync();
        if (folder == null) return false;
        AppState.Downloads.Folder = folder.Path;
        return _chosen = true;
    }

    /// <summary>Plays a finished download from its file.</summary>
    public static void Play(DownloadJob job) => App.Main?.PlayUrl(new Uri(job.Path).AbsoluteUri, job.Title);
}
