/*
 * Lists recently opened items from RecentsStore in a grid, narrowed by the type held in _filter,
 * and keeps the incognito setting in step with a toggle. The Loaded handler seeds the toggle from
 * settings and only then sets _ready, so Filter_Checked and Incognito_Toggled, which can fire
 * during setup, do nothing until the page is loaded. Refresh re-reads the store after every filter
 * change, delete or clear. Clicking an item either records it as the last channel and switches to
 * the live view, or hands its URL to the main player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>
/// Recently Played — titles/channels/videos that were opened, filterable by type,
/// each showing its resume label + a resume bar. Clicking an item plays it again.
/// </summary>
public sealed partial class RecentsPage : Page
{
    /// <summary>
    /// "all" shows every item; any other value is matched against UserItem.Type ignoring case, so a
    /// "Live" filter also matches a "live" item.
    /// </summary>
    string _filter = "all";
    bool _ready;

    public RecentsPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Setting IsOn here can raise Incognito_Toggled, but _ready is still false, so the
            // value read from settings is not saved back.
            IncognitoToggle.IsOn = SettingsStore.Current.IncognitoRecents;
            UpdateIncognitoIcon();
            _ready = true;
            Refresh();
        };
    }

    void Refresh()
    {
        var all = RecentsStore.All();
        // The "all" branch shows the store's list as returned; the Empty message appears whenever
        // the resulting count is zero.
        var list = _filter == "all"
            ? all
            : all.Where(i => string.Equals(i.Type, _filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Grid.ItemsSource = list;
        Empty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // A sender without a string Tag keeps the current filter, but the list is still refreshed.
        if (sender is FrameworkElement fe && fe.Tag is string f) _filter = f;
        Refresh();
    }

    void Grid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not UserItem item || string.IsNullOrEmpty(item.Url)) return;
        // This comparison is case-sensitive, unlike the filter, so only an exact "live" type goes
        // to the live player.
        if (item.Type == "live")
        {
            // A live channel opens in the live channel player.
            SettingsStore.Current.LastChannelUrl = item.Url;
            SettingsStore.Current.LastChannelName = item.Name;
            SettingsStore.Save();
            App.Main?.NavigateContent("live");
        }
        else
        {
            App.Main?.PlayUrl(item.Url, item.Name);
        }
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The delete button carries the item's URL in its Tag; a missing or empty URL removes
        // nothing.
        if (sender is FrameworkElement fe && fe.Tag is string url && !string.IsNullOrEmpty(url))
        {
            RecentsStore.Remove(url);
            Refresh();
        }
    }

    void Incognito_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        SettingsStore.Current.IncognitoRecents = IncognitoToggle.IsOn;
        SettingsStore.Save();
        UpdateIncognitoIcon();
    }

    /// <summary>Paints the incognito icon amber while incognito mode is on (secondary text colour otherwise).</summary>
    void UpdateIncognitoIcon()
    {
        IncognitoIcon.Foreground = IncognitoToggle.IsOn
            ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xFF, 0xC1, 0x07))
            : (Brush)Application.Current.Resources["TextSecondaryBrush"];
    }

    async void Clear_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "Clear all history?",
            Content = "This permanently removes everything from Recently Played for this playlist.",
            PrimaryButtonText = "Clear all",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Only the primary button clears; Cancel or dismissing the dialog leaves the history
        // untouched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            RecentsStore.Clear();
            Refresh();
        }
    }

    void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
