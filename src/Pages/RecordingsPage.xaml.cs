/*
 * View model for one recording tile. Name, Path and Sub are plain properties, while Duration and
 * Thumb also raise change events for the Visibility properties derived from them. This lets bound
 * views update when these values are set after the tile is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SelviLio.Services;
using System.ComponentModel;

namespace SelviLio.Pages;

public sealed class RecordingFile : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sub { get; set; } = "";
    private string _duration = "";
    public string Duration { get => _duration; set { _duration = value; Raise(nameof(Duration)); Raise(nameof(DurationVis)); } }
    public Visibility DurationVis => string.IsNullOrEmpty(_duration) ? Visibility.Collapsed : Visibility.Visible;
    private ImageSource? _thumb;
    /// <summary>
    /// ThumbVis and FallbackVis are opposites, so exactly one of the thumbnail and the fallback is
    /// visible at any time.
    /// </summary>
    public ImageSource? Thumb { get => _thumb; set { _thumb = value; Raise(nameof(Thumb)); Raise(nameof(ThumbVis)); Raise(nameof(FallbackVis)); } }
    public Visibility ThumbVis => _thumb != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FallbackVis => _thumb != null ? Visibility.Collapsed : Visibility.Visible;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
