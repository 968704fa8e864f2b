/*
 * Shows the app's settings on a page and writes each change to SettingsStore as soon as a control
 * changes. Fill copies the stored values into the controls whenever the page loads, with _ready
 * held false so the change events it triggers write nothing back. The plain controls all route to
 * Save, which rewrites every one of those settings together. Parental control, the PIN, favourites
 * backup and the advanced view each have their own handler, and some of them wait on a lock prompt
 * or the backup server before anything is kept.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>The app's settings; each change is saved through SettingsStore at once.</summary>
public sealed partial class SettingsPage : Page
{
    private static readonly string[] Aspects = { "Fit", "Fill", "16:9", "4:3" };
    // False while the controls are set from the settings (or put back), so their events save nothing.
    private bool _ready;

    public SettingsPage()
    {
        InitializeComponent();
        AspectBox.ItemsSource = Aspects;
        // Fill runs on every load, not just once. Without the _ready guard, the first control set
        // here would fire Save, and Save would read the controls not yet filled and store their
        // defaults.
        Loaded += (_, _) => { _ready = false; Fill(); _ready = true; };
    }

    private void Fill()
    {
        var s = SettingsStore.Current;
        FullscreenToggle.IsOn = s.DefaultFullscreen;
        HwDecodeToggle.IsOn = s.HwDecode;
        // A stored ratio that is not in Aspects gives IndexOf -1, so the box falls back to index
        // 0, "Fit".
        AspectBox.SelectedIndex = Math.Max(0, Array.IndexOf(Aspects, s.AspectRatio));
        BufferBox.Value = s.BufferMs;
        // Any format other than "hls" shows as index 0, and the next Save writes it back as "ts".
        FormatBox.SelectedIndex = s.StreamFormat == "hls" ? 1 : 0;
        VodResumeToggle.IsOn = s.VodResume;
        VolumeToggle.IsOn = s.RememberVolume;
        AutoPlayToggle.IsOn = s.AutoPlayLast;
        Time24Toggle.IsOn = s.TimeFormat24;
        AdvancedToggle.IsOn = s.AdvancedUi;
        UpdateToggle.IsOn = s.AutoUpdateCheck;
        ParentalToggle.IsOn = s.ParentalEnabled;
        IncognitoToggle.IsOn = s.IncognitoRecents;
        // The backup toggle reads FavoritesBackup.IsOn, not a field of the settings.
        BackupToggle.IsOn = FavoritesBackup.IsOn;
        HiddenText.Text = $"{HiddenStore.Count()} hidden channel(s)";
        ShowLastSync();
        // A code already held in AppState comes first, and the code derived on this device is the
        // fallback.
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        CodeText.Text = "Device code  " + code + (string.IsNullOrEmpty(AppState.WebPin) ? "" : $"   ·   Web PIN  {AppState.WebPin}");
        AccountText.Text = "Account : " + AppState.StatusLine();
        VersionText.Text = "v" + AppInfo.Version;
    }

    private void ShowLastSync()
    {
        var t = SettingsStore.Current.FavBackupLastSync;
        var when = DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;
        // A stamp of zero or less means no sync has happened. The time is shown as 24-hour "HH:mm"
        // or 12-hour "hh:mm" with AM/PM, following TimeFormat24.
        LastSyncText.Text = t <= 0 ? "Not synced yet."
            : "Last sync: " + when.ToString("MMM d, yyyy ") + when.ToString(SettingsStore.Current.TimeFormat24 ? "HH:mm" : "hh:mm tt");
    }

    // The plain settings: every control is read back and the settings saved.
    private void Save()
    {
        if (!_ready) return;
        var s = SettingsStore.Current;
        s.DefaultFullscreen = FullscreenToggle.IsOn;
        s.HwDecode = HwDecodeToggle.IsOn;
        // No selection (-1) is stored as "Fit".
        s.AspectRatio = Aspects[Math.Max(0, AspectBox.SelectedIndex)];
        // A cleared box keeps the last buffer.
        if (!double.IsNaN(BufferBox.Value)) s.BufferMs = (int)BufferBox.Value;
        s.StreamFormat = FormatBox.SelectedIndex == 1 ? "hls" : "ts";
        s.VodResume = VodResumeToggle.IsOn;
        s.RememberVolume = VolumeToggle.IsOn;
        s.AutoPlayLast = AutoPlayToggle.IsOn;
        s.TimeFormat24 = Time24Toggle.IsOn;
        s.AutoUpdateCheck = UpdateToggle.IsOn;
        s.IncognitoRecents = IncognitoToggle.IsOn;
        SettingsStore.Save();
    }

    /// <summary>
    /// Whichever control fires, Save writes all the plain settings, not only the one that changed.
    /// </summary>
    private void Setting_Toggled(object sender, RoutedEventArgs e) => Save();
    private void Setting_SelectionChanged(object sender, SelectionChangedEventArgs e) => Save();
    private void Buffer_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => Save();

    // Puts a toggle back without saving.
    private void Revert(ToggleSwitch t)
    {
        _ready = false;
        // Flipping IsOn raises Toggled again, and the false _ready makes every handler ignore that
        // event.
        t.IsOn = !t.IsOn;
        _ready = true;
    }

    /// <summary>Rebuilds the home screen, so it leaves this page.</summary>
    private void Advanced_Toggled(object sender, RoutedEventArgs e)
    {
        // Nothing is saved here; the toggle's new state is passed to the main window.
        if (_ready) App.Main?.SetAdvancedUi(AdvancedToggle.IsOn);
    }

    private async void Parental_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The switch has already moved when this runs, so a refused lock prompt moves it back.
        if (!await AdultLock.RequireAsync(XamlRoot)) { Revert(ParentalToggle); return; }
        SettingsStore.Current.ParentalEnabled = ParentalToggle.IsOn;
        SettingsStore.Save();
    }

    private async void Pin_Click(object sender, RoutedEventArgs e)
    {
        var pin = PinBox.Password.Trim();
        // The input is checked before the lock prompt appears. " 0042 " trims to "0042" and
        // passes, while "12a4" or "123" is rejected.
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit)) { ParentalNote.Text = "The PIN must be four digits."; return; }
        // A refused prompt leaves the typed PIN in the box and the note unchanged.
        if (!await AdultLock.RequireAsync(XamlRoot)) return;
        SettingsStore.Current.ParentalPin = pin;
        SettingsStore.Save();
        PinBox.Password = "";
        ParentalNote.Text = "PIN changed.";
    }

    private void ShowHidden_Click(object sender, RoutedEventArgs e)
    {
        HiddenStore.Clear();
        HiddenText.Text = $"{HiddenStore.Count()} hidden channel(s)";
        ListsNote.Text = "Every channel is shown again.";
    }

    private void ResetOrder_Click(object sender, RoutedEventArgs e)
    {
        ChannelOrderStore.Clear();
        ListsNote.Text = "Channels are back in the playlist's order.";
    }

    private async void ClearRecents_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels instead of clearing.
        var confirm = new ContentDialog { Title = "Clear recents?", Content = "This removes this playlist's recently played list.", PrimaryButtonText = "Clear", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot };
        // Any result other than Clear, including closing the dialog, leaves the recents alone.
        if (await Dialogs.ShowAsync(confirm) != ContentDialogResult.Primary) return;
        RecentsStore.Clear();
        ListsNote.Text = "Recents cleared.";
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        AppState.Catalog.ClearAll();
        ListsNote.Text = "Catalogue cache cleared; lists load again from the provider.";
    }

    private async void Backup_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var on = BackupToggle.IsOn;
        BackupNote.Text = on ? "Turning backup on…" : "Turning backup off…";
        if (await FavoritesBackup.SetEnabledAsync(on))
            BackupNote.Text = on ? "Backup is on." : "Backup is off.";
        else
        {
            BackupNote.Text = "Couldn't reach the backup server.";
            // The switch goes back so it matches a backup state that did not change.
            Revert(BackupToggle);
        }
        // Last-sync text is refreshed whether the change worked or not.
        ShowLastSync();
    }

    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        BackupNote.Text = "Backing up…";
        BackupNote.Text = await FavoritesBackup.BackupNowAsync() ? "Favourites backed up." : "Backup failed.";
        ShowLastSync();
    }

    private async void RestoreNow_Click(object sender, RoutedEventArgs e)
    {
        BackupNote.Text = "Restoring…";
        var n = await FavoritesBackup.RestoreNowAsync();
        // Null means the restore failed, while zero counts as a restore that worked and brought
        // back no favourites.
        BackupNote.Text = n == null ? "Restore failed." : $"{n} favourite(s) restored.";
        ShowLastSync();
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // The code is looked up again at click time rather than taken from CodeText.
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        DeviceNote.Text = SafeClipboard.TrySetText(code) ? "Code copied." : "Couldn't copy the code.";
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
