using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>The download queue: each job's state and progress, live as the queue changes; a finished
/// one plays offline, the others pause, resume, retry or go, with their partial file.</summary>
public sealed partial class DownloadsPage : Page
{
    public DownloadsPage()
    {
        InitializeComponent();
        // Subscribed only while loaded, as the detail pages do.
        Loaded += (_, _) => { AppState.Downloads.Changed += OnChanged; Refresh(); };
        Unloaded += (_, _) => AppState.Downloads.Changed -= OnChanged;
    }

    // Changed can come from the download worker's thread (a queue resumed at start).
    private void OnChanged() => DispatcherQueue.TryEnqueue(Refresh);

    private void Refresh()
    {
        FolderText.Text = AppState.Downloads.Folder;
        // A new list each time: x:Bind in the rows is one-time, so the rows are built again.
        var jobs = AppState.Downloads.Jobs;
        List.ItemsSource = jobs;
        Empty.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: DownloadJob job }) return;
        switch (job.State)
        {
            case DlState.Done: DownloadUi.Play(job); break;
            case DlState.Paused: AppState.Downloads.Resume(job); break;
            case DlState.Failed: AppState.Downloads.Retry(job); break;
            default: AppState.Downloads.Pause(job); break;
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DownloadJob job }) AppState.Downloads.Remove(job);
    }

    private async void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (await DownloadUi.ChooseFolderAsync(XamlRoot, true)) Refresh();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
