using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Services;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelviLio.Pages;

public sealed partial class RecordingsPage : Page
{
    private readonly System.Collections.ObjectModel.ObservableCollection<RecordingFile> _items = new();

    public RecordingsPage()
    {
        InitializeComponent();
        Grid.ItemsSource = _items;
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        _items.Clear();
        var dir = RecordingService.RecordingsDir;
        var files = new List<FileInfo>();
        try
        {
            if (Directory.Exists(dir)) files = new DirectoryInfo(dir).GetFiles("*.ts").OrderByDescending(f => f.LastWriteTime).ToList();
        }
        catch { }

        foreach (var f in files)
        {
            var ms = RecordingThumbs.ReadDurationMs(f.FullName);
            _items.Add(new RecordingFile
            {
                Name = Path.GetFileNameWithoutExtension(f.Name),
                Path = f.FullName,
                Sub = $"{f.LastWriteTime:MMM d, yyyy  ·  HH:mm}  ·  {Math.Max(1, f.Length / 1024 / 1024)} MB",
                Duration = RecordingThumbs.DurationLabel(ms),
                Thumb = SafeBitmap(RecordingThumbs.JpgPath(f.FullName))
            });
        }
        Empty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var rec = AppState.Recorder;
        RecBanner.Visibility = rec.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        if (rec.IsRecording) RecBannerText.Text = "\u25CF Recording: " + rec.CurrentTitle;

        // Runs without being awaited, so the list shows at once and thumbnails fill in later. Only
        // items with no usable JPEG are passed.
        _ = GenerateMissingAsync(_items.Where(i => i.Thumb == null).ToList());
    }

    private static ImageSource? SafeBitmap(string jpgPath)
    {
        try
        {
            // A zero-length JPEG counts as missing. Its item then gets a null Thumb and is queued
            // for regeneration.
            if (!File.Exists(jpgPath) || new FileInfo(jpgPath).Length == 0) return null;
            return new BitmapImage(new Uri(jpgPath));
        }
        catch { return null; }
    }

    private async System.Threading.Tasks.Task GenerateMissingAsync(List<RecordingFile> pending)
    {
        foreach (var item in pending)
        {
            var path = item.Path;
            var ok = await System.Threading.Tasks.Task.Run(() => RecordingThumbs.Generate(path));
            if (!ok) continue;
            // Thumb and Duration are bound in the template, so they are set on the UI thread. If
            // the page has no DispatcherQueue, the update is dropped.
            DispatcherQueue?.TryEnqueue(() =>
            {
                item.Thumb = SafeBitmap(RecordingThumbs.JpgPath(path));
                // The duration is read again only when the first read gave no label.
                if (string.IsNullOrEmpty(item.Duration)) item.Duration = RecordingThumbs.DurationLabel(RecordingThumbs.ReadDurationMs(path));
            });
        }
    }

    private void Item_Click(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RecordingFile r) Play(r.Path, r.Name);
    }

    private void Play(string path, string name)
    {
        try { App.Main?.PlayUrl(new System.Uri(path).AbsoluteUri, name); }
        catch { }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string path) return;
        // Each file is deleted on its own, so one failure does not stop the others or the refresh.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        try { var t = RecordingThumbs.JpgPath(path); if (File.Exists(t)) File.Delete(t); } catch { }
        try { var m = path + ".meta"; if (File.Exists(m)) File.Delete(m); } catch { }
        Refresh();
    }

    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first means the folder can be opened even before anything was
            // recorded.
            Directory.CreateDirectory(RecordingService.RecordingsDir);
            await Windows.System.Launcher.LaunchFolderPathAsync(RecordingService.RecordingsDir);
        }
        catch { }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
