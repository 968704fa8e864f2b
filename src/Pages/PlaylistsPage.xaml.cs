/*
 * Signs in to the account with the device short code and pairing PIN, lists the account's saved
 * playlists, and lets the user activate, delete, add, edit or inspect them. EnsureTokenAsync
 * caches the sign-in token in AppState.MyToken. LoadAsync and AuthedMutate clear that token and
 * sign in again once when a call fails in a way that points to a bad token. Each successful
 * activate, delete or save reloads the list and asks the main window to reload the active
 * provider. The editor dialog probes a playlist before saving it, and the info popup combines
 * account info, a provider diagnosis and catalogue counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>Manage the playlists saved against your account.</summary>
public sealed partial class PlaylistsPage : Page
{
    public PlaylistsPage()
    {
        InitializeComponent();
        // LoadAsync runs on every Loaded event, so coming back to the page signs in if needed and
        // fetches the list again.
        Loaded += async (_, _) => await LoadAsync();
        // 3D hover physics on the web button.
        WebManageBtn.Shadow = new ThemeShadow();
        // The Z lift of 26 gives the ThemeShadow depth to render against, so the button appears
        // raised above the page.
        WebManageBtn.Translation = new System.Numerics.Vector3(0, 0, 26);
        // Scale is applied around this point, so the 6% hover growth expands the button from its
        // middle rather than from its top-left corner.
        WebManageBtn.CenterPoint = new System.Numerics.Vector3(80, 19, 0); // half its w/h ≈ (80, 19)
        WebManageBtn.PointerEntered += (_, _) => WebManageBtn.Scale = new System.Numerics.Vector3(1.06f, 1.06f, 1f);
        WebManageBtn.PointerExited += (_, _) => WebManageBtn.Scale = new System.Numerics.Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// Returns the cached token if there is one. Otherwise it makes sure a pairing PIN exists, logs
    /// in with short code and PIN, caches the token and updates the account status. It returns null
    /// when there is still no PIN or the login gives no token.
    /// </summary>
    private async Task<string?> EnsureTokenAsync()
    {
        if (!string.IsNullOrEmpty(AppState.MyToken)) return AppState.MyToken;
        // Ensure we have a fresh PIN before trying login.
        if (App.Main != null && string.IsNullOrEmpty(AppState.WebPin))
            await App.Main!.RefreshPairingAsync();
        // Falls back to the short code derived from DeviceIdentity when AppState has none stored.
        var shortCode = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        var pin = AppState.WebPin;
        // With no PIN even after the refresh, this returns null without touching StatusLine, so
        // the caller's own message stays.
        if (string.IsNullOrEmpty(pin)) return null;
        var resp = await AppState.Api.MyLoginAsync(shortCode, pin);
        // Only this failure path writes to StatusLine, using the server's error when it sent one.
        if (resp?.Token is null) { StatusLine.Text = resp?.Error ?? "Couldn't sign in to manage playlists."; return null; }
        AppState.MyToken = resp.Token;
        // A response with no device status keeps the previously known account status.
        AppState.AccountStatus = resp.Device?.Status ?? AppState.AccountStatus;
        return resp.Token;
    }

    private async Task LoadAsync()
    {
        Loading.IsActive = true;
        // This exact text also acts as a marker: later checks compare StatusLine against it to
        // tell whether EnsureTokenAsync already replaced it with a sign-in error.
        StatusLine.Text = "Signing in…";
        try
        {
            var token = await EnsureTokenAsync();
            if (token is null)
            {
                // Keeps any error EnsureTokenAsync wrote and replaces only the "Signing in…"
                // marker.
                if (string.IsNullOrEmpty(StatusLine.Text) || StatusLine.Text == "Signing in…")
                    StatusLine.Text = "Couldn't sign in — tap refresh to retry.";
                // An empty list also makes ShowList reveal EmptyPanel.
                ShowList(new());
                return;
            }

            var pls = await AppState.Api.MyGetPlaylistsAsync(token);
            // No result means the token was rejected — force a fresh sign-in once and retry.
            if (pls is null)
            {
                // Clearing the cached token makes the next EnsureTokenAsync log in again instead
                // of returning the token that just failed.
                AppState.MyToken = null;
                token = await EnsureTokenAsync();
                if (token is not null) pls = await AppState.Api.MyGetPlaylistsAsync(token);
                // Still nothing: a failed sign-in keeps the error EnsureTokenAsync showed, and the
                // account is not shown as one without playlists.
                if (pls is null)
                {
                    // The message depends on where the retry failed: no token means sign-in
                    // failed, a token means the playlist fetch failed twice.
                    if (StatusLine.Text == "Signing in…")
                        StatusLine.Text = token is null ? "Couldn't sign in — tap refresh to retry." : "Couldn't load playlists — tap refresh to retry.";
                    ShowList(new());
                    return;
                }
            }
            pls ??= new();
            // For example, status "active" with 3 playlists gives "Account: active   ·   3
            // playlist(s)"; an empty status drops the prefix.
            var acct = string.IsNullOrEmpty(AppState.AccountStatus) ? "" : $"Account: {AppState.AccountStatus}   ·   ";
            StatusLine.Text = $"{acct}{pls.Count} playlist(s)";
            // Awaited before ShowList, so the list appears only after this refresh completes.
            await AppState.RefreshPlaylistInfoAsync();
            ShowList(pls);
        }
        finally { Loading.IsActive = false; }
    }

    private void ShowList(List<MyPlaylist> pls)
    {
        // Edit_Click and Info_Click cast ItemsSource back to List<MyPlaylist> to find items by id,
        // so the source must stay a List<MyPlaylist>.
        List.ItemsSource = pls;
        EmptyPanel.Visibility = pls.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reads a boxed long from the sender's Tag. Any other Tag type, or a sender that isn't a
    /// FrameworkElement, yields 0.
    /// </summary>
    private static long Tag(object? sender) => (sender as FrameworkElement)?.Tag is long l ? l : 0;

    /// <summary>Call a token-gated account mutation; on a stale/bad token sign in once and
    /// retry.</summary>
    private async Task<(bool ok, string? err)> AuthedMutate(Func<string, Task<(bool ok, string? err)>> call)
    {
        var token = await EnsureTokenAsync();
        if (token is null) return (false, "Not signed in.");
        var (ok, err) = await call(token);
        // Retries only when the failure message contains "token", "expired" or "denied" (any case)
        // or "401". For example "Token expired" is retried and "Name already exists" is not, and a
        // null error is never retried.
        if (!ok && err is not null &&
            (err.Contains("token", StringComparison.OrdinalIgnoreCase) ||
             err.Contains("expired", StringComparison.OrdinalIgnoreCase) ||
             err.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
             err.Contains("401")))
        {
            AppState.MyToken = null;
            token = await EnsureTokenAsync();
            // The retry happens once. If signing in again fails, the first call's failure is
            // returned unchanged.
            if (token is not null) (ok, err) = await call(token);
        }
        return (ok, err);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // This spinner covers only the mutation, because LoadAsync turns it on and off again
        // itself.
        Loading.IsActive = true;
        var (ok, err) = await AuthedMutate(t => AppState.Api.MyActivateAsync(t, Tag(sender)));
        Loading.IsActive = false;
        if (!ok) { await Msg("Couldn't activate", err); return; }
        await LoadAsync();
        // Runs after the list reload, so the newly active playlist is already shown before the
        // provider reloads.
        App.Main?.ReloadActiveProvider();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The id is read before the dialog opens, while the sender is still at hand.
        var id = Tag(sender);
        // Cancel is the default button, so pressing Enter does not delete anything.
        var confirm = new ContentDialog { Title = "Delete playlist?", Content = "This removes the playlist from your account.", PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close, XamlRoot = XamlRoot };
        if (await Services.Dialogs.ShowAsync(confirm) != ContentDialogResult.Primary) return;
        var (ok, err) = await AuthedMutate(t => AppState.Api.MyDeleteAsync(t, id));
        if (!ok) { await Msg("Couldn't delete", err); return; }
        await LoadAsync();
        App.Main?.ReloadActiveProvider();
    }

    private async void WebManage_Click(object sender, RoutedEventArgs e)
    {
        if (App.Main != null) await App.Main.OpenManageWebAsync();
    }

    /// <summary>Add a playlist.</summary>
    private void Add_Click(object sender, RoutedEventArgs e) => _ = ShowEditorAsync(null);

    /// <summary>Edit a saved playlist (pre-filled, password optional).</summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        var id = Tag(sender);
        // Searches the list currently shown. If the id isn't there, existing is null and the
        // editor opens as "Add playlist".
        var existing = (List.ItemsSource as List<MyPlaylist>)?.FirstOrDefault(p => p.Id == id);
        await ShowEditorAsync(existing);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the token makes the refresh sign in again rather than reuse the cached token.
        AppState.MyToken = null;
        await LoadAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();

    /// <summary>Create (<paramref name="existing"/> null) or edit a playlist via a dialog.</summary>
    private async Task ShowEditorAsync(MyPlaylist? existing)
    {
        // In the type box, index 0 means Xtream Codes and index 1 means M3U. Later code tests
        // SelectedIndex against 0 to pick the request shape.
        var name = new TextBox { Header = "Name", Text = existing?.Name ?? "", PlaceholderText = "My Playlist" };
        var typeBox = new ComboBox { Header = "Type", Width = 160 };
        typeBox.Items.Add("Xtream Codes");
        typeBox.Items.Add("M3U URL");
        // Any stored type other than "m3u", including null, preselects Xtream Codes.
        typeBox.SelectedIndex = existing?.Type == "m3u" ? 1 : 0;
        var portal = new TextBox { Header = "Portal URL", Text = existing?.PortalUrl ?? "", PlaceholderText = "http://host:port" };
        var user = new TextBox { Header = "Username", Text = existing?.Username ?? "" };
        // The password box is never pre-filled, so an edit shows it empty.
        var pass = new PasswordBox { Header = "Password" };
        var m3u = new TextBox { Header = "M3U URL", Text = existing?.M3uUrl ?? "", PlaceholderText = "http://…/get.php?…" };
        var epg = new TextBox { Header = "EPG URL (optional)", Text = existing?.EpgUrl ?? "" };
        var error = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
        };

        // Xtream shows portal, username and password. M3U shows the M3U and EPG URLs instead.
        void ShowFields()
        {
            bool isXc = typeBox.SelectedIndex == 0;
            user.Visibility = pass.Visibility = portal.Visibility = isXc ? Visibility.Visible : Visibility.Collapsed;
            m3u.Visibility = epg.Visibility = isXc ? Visibility.Collapsed : Visibility.Visible;
        }
        typeBox.SelectionChanged += (_, _) => ShowFields();
        // Called once up front so the fields match the preselected type before the dialog is
        // shown.
        ShowFields();

        // While the save round-trip is in flight the dialog shows a spinner and locks its
        // fields so the user can't interleave a second save.
        var checkingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        checkingPanel.Children.Add(new ProgressRing { IsActive = true, Width = 22, Height = 22 });
        checkingPanel.Children.Add(new TextBlock { Text = "Checking playlist…", VerticalAlignment = VerticalAlignment.Center });

        var panel = new StackPanel { Spacing = 10, Width = 360 };
        // The order sets the layout: the checking spinner sits on top and the error text sits at
        // the bottom.
        foreach (var f in new UIElement[] { checkingPanel, name, typeBox, portal, user, pass, m3u, epg, error }) panel.Children.Add(f);
        var dialog = new ContentDialog
        {
            Title = existing == null ? "Add playlist" : "Edit playlist",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Only the input controls are locked during a save; the error text and spinner stay live.
        Control[] inputs = { name, typeBox, portal, user, pass, m3u, epg };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The deferral holds the dialog open across the awaits below. It is completed in
            // finally on every path, including the early returns.
            var def = args.GetDeferral();
            error.Text = "";
            checkingPanel.Visibility = Visibility.Visible;
            foreach (var c in inputs) c.IsEnabled = false;
            try
            {
                // The playlist is checked first; an edit with no password typed keeps the saved one.
                var (probed, probeErr) = await AppState.Api.ProbePlaylistAsync(typeBox.SelectedIndex != 0
                    ? new Provider { Type = "m3u", M3uUrl = m3u.Text.Trim() }
                    : new Provider { Type = "xtream", PortalUrl = portal.Text.Trim(), Username = user.Text.Trim(),
                                     Password = pass.Password.Length > 0 ? pass.Password : existing?.Password });
                // Setting Cancel keeps the dialog open so the user can read the error and correct
                // the fields.
                if (!probed) { error.Text = probeErr ?? "Playlist check failed."; args.Cancel = true; return; }
                // The M3U body carries the EPG URL, while the Xtream body carries portal, username
                // and password and no EPG.
                object body = typeBox.SelectedIndex != 0
                    ? new { type = "m3u", name = name.Text.Trim(), m3u_url = m3u.Text.Trim(), epg_url = epg.Text.Trim() }
                    : new { type = "xtream", name = name.Text.Trim(), portal_url = portal.Text.Trim(), username = user.Text.Trim(), password = pass.Password };
                // A stale token signs in again once, as for the other changes.
                var (ok, err) = await AuthedMutate(t => existing == null
                    ? AppState.Api.MyCreateAsync(t, body)
                    : AppState.Api.MyUpdateAsync(t, existing.Id, body));
                // A failed save also keeps the dialog open, showing the server's error or a
                // generic one.
                if (!ok) { error.Text = err ?? "Save failed."; args.Cancel = true; return; }
            }
            finally
            {
                checkingPanel.Visibility = Visibility.Collapsed;
                foreach (var c in inputs) c.IsEnabled = true;
                def.Complete();
            }
        };
        // A Primary result comes back only when the handler didn't cancel, meaning the probe and
        // the save both succeeded.
        if (await Services.Dialogs.ShowAsync(dialog) == ContentDialogResult.Primary)
        {
            await LoadAsync();
            App.Main?.ReloadActiveProvider();
        }
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        var id = Tag(sender);
        var pl = (List.ItemsSource as List<MyPlaylist>)?.FirstOrDefault(p => p.Id == id);
        // Fire-and-forget: the popup loads its own data after it opens.
        if (pl is not null) _ = ShowInfoAsync(pl);
    }

    // Thousands get a separator, anything >= 40,000 gets a "+" suffix.
    internal static string CompactNum(int n) => $"{n:N0}{(n >= 40000 ? "+" : "")}";

    /// <summary>Playlist info as a popup over the list.</summary>
    private async Task ShowInfoAsync(MyPlaylist pl)
    {
        // The normalized provider can be null. Every later use guards for that, and a null
        // provider leaves the popup with no account info.
        var prov = AppState.NormalizeForPlayback(new Provider
        {
            Type = pl.Type, PortalUrl = pl.PortalUrl, Username = pl.Username,
            Password = pl.Password, M3uUrl = pl.M3uUrl,
        });

        var panel = new StackPanel { Spacing = 9, Width = 380 };
        var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        loading.Children.Add(new ProgressRing { IsActive = true, Width = 22, Height = 22 });
        loading.Children.Add(new TextBlock { Text = "Loading playlist info…", VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(loading);

        var dlg = new ContentDialog
        {
            Title = pl.Name,
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot,
        };
        // Not awaited, so the dialog and its spinner are visible while the data below loads. The
        // panel is filled in afterwards.
        _ = Services.Dialogs.ShowAsync(dlg);

        XtreamUserInfo? ui = null;
        // Any exception is swallowed, and ui stays null to mean "no account info".
        try { if (prov != null) ui = await AppState.Api.GetUserInfoAsync(prov); } catch { }

        var key = prov != null ? ProviderKey.For(prov) : "";
        // True only when this is the active playlist, the catalogue was loaded for the same
        // provider key, and it holds live channels. In that case the counts come from memory.
        bool contentLoaded = pl.IsActive && AppState.Catalog.CurrentKey == key && AppState.Catalog.LiveCount > 0;

        Diagnosis? diag = null;
        // A diagnosis runs only when there is neither account info nor a loaded catalogue to
        // explain the playlist's state.
        if (ui == null && prov != null && !contentLoaded)
        {
            try { diag = await ProviderDiagnosis.RunAsync(prov); } catch { }
        }
        // Only unauthorized, raw M3U and offline results count as partial. They get a warning
        // heading and a red note.
        bool partial = diag != null && diag.Kind is ProviderIssue.Unauthorized or ProviderIssue.RawM3u or ProviderIssue.Offline;

        panel.Children.Remove(loading);

        var secBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"];
        var okBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentGreenBrush"];
        // Opaque red for error text, built directly instead of taken from resources.
        var errBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 107, 107));

        var exp = ui?.ExpUnix;
        // Only a positive expiry is compared with now; null or 0 means no expiry is known.
        bool expired = exp is > 0 && DateTimeOffset.FromUnixTimeSeconds(exp.Value) < DateTimeOffset.UtcNow;
        // The heading takes the first case that holds: expired, then the diagnosis title, then
        // active.
        panel.Children.Add(new TextBlock
        {
            Text = expired ? "⚠ Playlist expired" : partial ? "⚠ " + diag!.Title : "✓ Playlist active",
            FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = expired || partial ? errBrush : okBrush,
            Margin = new Thickness(0, 0, 0, 4),
        });

        string host = "—";
        if (!string.IsNullOrEmpty(prov?.PortalUrl) && Uri.TryCreate(prov.PortalUrl, UriKind.Absolute, out var pu)) host = pu.Authority;
        else if (!string.IsNullOrEmpty(pl.M3uUrl) && Uri.TryCreate(pl.M3uUrl, UriKind.Absolute, out var mu)) host = mu.Authority;

        // Adds a two-column row to the panel, with a 140-pixel label column and a value that wraps
        // in the rest.
        void Row(string label, string value, Brush? vb = null)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = secBrush });
            var tb = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            if (vb != null) tb.Foreground = vb;
            Grid.SetColumn(tb, 1);
            g.Children.Add(tb);
            panel.Children.Add(g);
        }

        Row("Type", (pl.Type ?? "").ToUpper());
        Row("Server", host);
        if (!string.IsNullOrEmpty(ui?.Status)) Row("Status", ui!.Status!);
        if (exp is > 0)
        {
            var when = DateTimeOffset.FromUnixTimeSeconds(exp.Value).LocalDateTime;
            // An expired date shows in red with its date; a future one shows the date plus the
            // remaining span from AppState.ExpirySpan.
            Row("Expiry", expired ? $"Expired on {when:MMM d, yyyy}" : $"{when:MMM d, yyyy}  ·  {AppState.ExpirySpan(exp.Value)}", expired ? errBrush : okBrush);
        }
        else if (ui != null) Row("Expiry", "Unlimited / no expiry");
        // The server reports trial status as the string "1".
        if (ui?.IsTrial == "1") Row("Account", "Trial");
        if (!string.IsNullOrEmpty(ui?.MaxConnections)) Row("Max connections", ui!.MaxConnections!);
        if (!string.IsNullOrEmpty(ui?.ActiveCons)) Row("Active now", ui!.ActiveCons!);
        if (!string.IsNullOrEmpty(pl.ResellerName)) Row("Provider", pl.ResellerName!);

        // No account info and no loaded catalogue: explain why. M3U playlists have no account to query.
        if (ui == null && !contentLoaded)
        {
            // The note takes the first case that holds: a partial diagnosis in red, then the raw
            // M3U explanation for untyped or M3U playlists, then any other diagnosis text.
            if (partial) Row("Note", diag!.Body, errBrush);
            else if (string.IsNullOrEmpty(pl.Type) || (pl.Type == "m3u" && prov?.Type != "xtream"))
                Row("Note", "Raw M3U playlist — account details aren't available.");
            else if (diag?.Body != null) Row("Note", diag.Body);
        }

        // Same condition as contentLoaded, so the counts are read from the catalogue already in
        // memory.
        if (pl.IsActive && AppState.Catalog.CurrentKey == key && AppState.Catalog.LiveCount > 0)
        {
            Row("Live channels", $"{AppState.Catalog.LiveCount:N0}");
            Row("Movies", $"{AppState.Catalog.MovieCount:N0}");
            Row("Series", $"{AppState.Catalog.SeriesCount:N0}");
        }
        else if (prov?.Type == "xtream" && !expired)
        {
            // The on-demand count is offered only for Xtream playlists that aren't expired.
            var loadBtn = new Button { Content = "Load content counts", Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(loadBtn);
            loadBtn.Click += async (_, _) =>
            {
                // Disabled during the fetch so a second click can't start another set of requests.
                loadBtn.IsEnabled = false;
                loadBtn.Content = "Counting…";
                int live = 0, mov = 0, ser = 0;
                try
                {
                    // Fetch live, VOD and series concurrently.
                    var tLive = AppState.Api.GetLiveStreamsAsync(prov, null);
                    var tVod = AppState.Api.GetVodAsync(prov, null);
                    var tSeries = AppState.Api.GetSeriesAsync(prov);
                    // If any of the three requests throws, the catch skips every assignment.
                    await Task.WhenAll(tLive, tVod, tSeries);
                    // Result doesn't block here, because WhenAll has already completed all three
                    // tasks.
                    live = tLive.Result.Count;
                    mov = tVod.Result.Count;
                    ser = tSeries.Result.Count;
                }
                catch { }
                // Nothing counted (a failed request gives an empty list or throws): no counts are
                // shown as if real, and the button stays for another try.
                if (live + mov + ser == 0) { loadBtn.IsEnabled = true; loadBtn.Content = "Couldn't count — try again"; return; }
                // The button is removed once real counts exist, and the three rows take its place
                // at the end of the panel.
                panel.Children.Remove(loadBtn);
                Row("Live channels", CompactNum(live));
                Row("Movies", CompactNum(mov));
                Row("Series", CompactNum(ser));
            };
        }
    }

    /// <summary>
    /// A null body shows as an empty message under the title.
    /// </summary>
    private Task Msg(string title, string? body) =>
        Services.Dialogs.ShowAsync(new ContentDialog { Title = title, Content = body ?? "", CloseButtonText = "OK", XamlRoot = XamlRoot });
}
