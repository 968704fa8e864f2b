/*
 * Holds one recording's display data for binding, raising PropertyChanged for Duration and Thumb
 * together with the visibility properties derived from them, so the list updates when these values
 * arrive later. Name, Path and Sub raise nothing, so changes made to them after binding are not
 * shown.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace SelviLio.Pages;

/// <summary>One recorded (or in-progress) file shown in the Saved Recordings list.</summary>
public sealed class RecordingFile : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sub { get; set; } = "";

    private string _duration = "";
    public string Duration
    {
        get => _duration;
        // DurationVis is computed from _duration, so it is re-raised too; null or "" collapses the
        // duration label.
        set { _duration = value; Raise(nameof(Duration)); Raise(nameof(DurationVis)); }
    }

    private ImageSource? _thumb;
    public ImageSource? Thumb
    {
        get => _thumb;
        // ThumbVis and FallbackVis are opposites: a non-null image shows the thumbnail and hides
        // the fallback, null does the reverse.
        set { _thumb = value; Raise(nameof(Thumb)); Raise(nameof(ThumbVis)); Raise(nameof(FallbackVis)); }
    }

    public Visibility DurationVis => string.IsNullOrEmpty(_duration) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ThumbVis => _thumb != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FallbackVis => _thumb != null ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
