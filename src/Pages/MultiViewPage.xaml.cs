using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>
/// Multi-view: four live channels of the current playlist at once, each quarter with its own
/// player. All play muted; a clicked quarter gets the sound. Back stops and releases all four.
/// </summary>
public sealed partial class MultiViewPage : Page
{
    private readonly VideoView[] _views;
    private readonly Border[] _quarters;
    private readonly ComboBox[] _pickers;
    private readonly LibVLC?[] _vlc = new LibVLC?[4];
    private readonly MediaPlayer?[] _players = new MediaPlayer?[4];
    private int _audible = -1;   // the quarter with sound; none at first

    public MultiViewPage()
    {
        InitializeComponent();
        _views = [V0, V1, V2, V3];
        _quarters = [Q0, Q1, Q2, Q3];
        _pickers = [C0, C1, C2, C3];
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var p = AppState.Provider;
        if (p == null || string.IsNullOrEmpty(p.PortalUrl))
        {
            Hint.Text = "Multi-view needs an Xtream playlist.";
            return;
        }
        var (cats, items) = await AppState.Catalog.GetLiveAsync(p, false);
        // The channels in the live screen's order, without hidden or locked adult ones.
        var channels = LivePage.Order(items, cats, "all");
        foreach (var picker in _pickers) picker.ItemsSource = channels;
    }

    // Each view hands the options of its own swap chain, so each quarter has its own LibVLC.
    private void Video_Initialized(object? sender, InitializedEventArgs e)
    {
        int i = Array.IndexOf(_views, sender);
        _vlc[i] = new LibVLC(false, [.. e.SwapChainOptions, "--no-video-title-show"]);
        _players[i] = new MediaPlayer(_vlc[i]!) { Mute = true };
        _views[i].MediaPlayer = _players[i];
    }

    private void Pick_Changed(object sender, SelectionChangedEventArgs e)
    {
        int i = Array.IndexOf(_pickers, sender);
        if (_players[i] is not { } mp || _pickers[i].SelectedItem is not Channel ch) return;
        using var media = new Media(_vlc[i]!, new Uri(SettingsStore.ResolveStreamUrl(ch.StreamUrl)));
        mp.Play(media);
        mp.Mute = i != _audible;
    }

    private void Quarter_Tapped(object sender, TappedRoutedEventArgs e)
    {
        _audible = Array.IndexOf(_quarters, sender);
        var mark = (Brush)Application.Current.Resources["BrandCyanBrush"];
        for (int i = 0; i < 4; i++)
        {
            if (_players[i] is { } mp) mp.Mute = i != _audible;
            _quarters[i].BorderBrush = i == _audible ? mark : null;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        for (int i = 0; i < 4; i++)
        {
            _views[i].MediaPlayer = null;
            _players[i]?.Stop();
            _players[i]?.Dispose();
            _vlc[i]?.Dispose();
            _players[i] = null;
            _vlc[i] = null;
        }
        App.Main?.GoBack();
    }
}
