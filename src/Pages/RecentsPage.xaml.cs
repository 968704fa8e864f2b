/*
 * Shows the playlist's recent items in a grid and reloads from RecentsStore on load, filter
 * change, single delete and confirmed clear. Refresh passes the list through
 * AdultLock.HideSavedAsync and then applies the type filter. Clicking an item routes by its Type:
 * live items are saved as the last channel before navigating, series go to PlaySavedEpisode, and
 * everything else plays by URL. The incognito toggle only stores the setting and recolours its
 * icon.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelviLio.Services;

namespace SelviLio.Pages;

public sealed partial class RecentsPage : Page
{
    /// <summary>
    /// Stays false until Loaded has copied settings into the toggle, so Checked and Toggled events
    /// raised during setup neither save settings nor refresh early.
    /// </summary>
    private bool _ready;
    private string _filter = "all";
    public RecentsPage() { InitializeComponent(); Loaded += (_, _) => { IncognitoToggle.IsOn = SettingsStore.Current.IncognitoRecents; UpdateIncognitoIcon(); _ready = true; Refresh(); }; }
    private int _refreshes;
    private async void Refresh()
    {
        // Runs on every change, and the filter is reapplied to a fresh copy each time. Only the
        // latest refresh fills the grid, so an earlier one that finishes last can't bring back
        // deleted entries.
        int n = ++_refreshes;
        var all = await AdultLock.HideSavedAsync(RecentsStore.All());
        if (n != _refreshes) return;
        if (_filter != "all") all = all.Where(i => string.Equals(i.Type, _filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Grid.ItemsSource = all;
        Empty.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void Filter_Checked(object sender, RoutedEventArgs e) { if (!_ready) return; if (sender is FrameworkElement f && f.Tag is string t) _filter = t; Refresh(); }
    private void Grid_ItemClick(object sender, ItemClickEventArgs e) { if (e.ClickedItem is UserItem u && !string.IsNullOrEmpty(u.Url)) { if (u.Type == "live") { SettingsStore.Current.LastChannelUrl = u.Url; SettingsStore.Current.LastChannelName = u.Name; SettingsStore.Save(); App.Main?.NavigateContent("live"); } else if (u.Type == "series") App.Main?.PlaySavedEpisode(u); else App.Main?.PlayUrl(u.Url, u.Name); } }
    /// <summary>
    /// The delete button's Tag is bound to the item's Url, so the entry is removed by URL.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e) { if (sender is FrameworkElement f && f.Tag is string url && !string.IsNullOrEmpty(url)) { RecentsStore.Remove(url); Refresh(); } }
    private void Incognito_Toggled(object sender, RoutedEventArgs e) { if (!_ready) return; SettingsStore.Current.IncognitoRecents = IncognitoToggle.IsOn; SettingsStore.Save(); UpdateIncognitoIcon(); }
    private void UpdateIncognitoIcon() { IncognitoIcon.Foreground = IncognitoToggle.IsOn ? new SolidColorBrush(ColorHelper.FromArgb(255, 255, 193, 7)) : (Brush)Application.Current.Resources["TextSecondaryBrush"]; }
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var d = new ContentDialog { Title = "Clear all history?", Content = "This permanently removes everything from Recently Played for this playlist.", PrimaryButtonText = "Clear all", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot };
        if (await Dialogs.ShowAsync(d) == ContentDialogResult.Primary) { RecentsStore.Clear(); Refresh(); }
    }
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        App.Main?.GoBack();
    }
}
