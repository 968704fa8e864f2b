/*
 * Lists the playlists stored on the user's web account and lets the user add, edit, delete,
 * activate and inspect them. Work starts on every Loaded event: LoadAsync gets an account token
 * through EnsureTokenAsync, fetches the playlists and binds them to the list. The token is cached
 * in AppState.MyToken, and clearing it there is how any path forces a fresh login. List actions
 * read the playlist id from the clicked element's Tag and send their calls through AuthedMutate,
 * which retries once after a re-login. The editor and info dialogs are built in code rather than
 * XAML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Pages;

/// <summary>Manage the playlists on the user's web account.</summary>
public sealed partial class PlaylistsPage : Page
{
    public PlaylistsPage()
    {
        InitializeComponent();
        // The handler runs on every Loaded event, so the list is fetched again each time the page
        // is shown.
        Loaded += async (_, _) =>
        {
            await LoadAsync();
        };
    }

    /// <summary>Gets a valid account token, silently (re-)logging in with the stored web PIN.</summary>
    private async Task<string?> EnsureTokenAsync()
    {
        // A cached token is returned without checking it; callers notice a rejection and clear
        // MyToken to force a new login.
        if (!string.IsNullOrEmpty(AppState.MyToken)) return AppState.MyToken;
        // Pairing is refreshed only when no web PIN is stored; the check below then decides
        // whether a PIN is now available.
        if (App.Main != null && string.IsNullOrEmpty(AppState.WebPin)) await App.Main.RefreshPairingAsync();
        var code = AppState.ShortCode ?? DeviceIdentity.ShortCode();
        if (string.IsNullOrEmpty(AppState.WebPin)) return null;
        var lr = await AppState.Api.MyLoginAsync(code, AppState.WebPin!);
        // The server's own error text is preferred; LoadAsync keeps it because it differs from the
        // "Signing in…" placeholder.
        if (lr?.Token == null) { StatusLine.Text = lr?.Error ?? "Couldn't sign in to manage playlists."; return null; }
        // The account status is only replaced when the login response carries one.
        AppState.MyToken = lr.Token; AppState.AccountStatus = lr.Device?.Status ?? AppState.AccountStatus;
        return lr.Token;
    }

    private async Task LoadAsync()
    {
        // "Signing in…" also acts as a marker that LoadAsync compares against after a failed
        // sign-in.
        Loading.IsActive = true; StatusLine.Text = "Signing in…";
        try
        {
            var token = await EnsureTokenAsync();
            if (token == null)
            {
                // The status line is only overwritten when EnsureTokenAsync left no specific error
                // of its own.
                if (string.IsNullOrEmpty(StatusLine.Text) || StatusLine.Text == "Signing in…")
                    StatusLine.Text = "Couldn't sign in — tap refresh to retry.";
                ShowList(new List<MyPlaylist>()); return;
            }
            var pls = await AppState.Api.MyGetPlaylistsAsync(token);
            // A null result is taken to mean the token was rejected; the login and fetch are
            // retried at most once.
            if (pls == null)
            {
                // Token rejected — sign in again once.
                AppState.MyToken = null; token = await EnsureTokenAsync();
                if (token != null) pls = await AppState.Api.MyGetPlaylistsAsync(token);
            }
            // If the retry also fails, the page shows an empty list and "0 playlist(s)" instead of
            // an error.
            pls ??= new List<MyPlaylist>();
            // For example, status "Active" and three playlists give "Account: Active   ·   3
            // playlist(s)"; with no status, only "3 playlist(s)".
            var status = string.IsNullOrEmpty(AppState.AccountStatus) ? "" : "Account: " + AppState.AccountStatus + "   ·   ";
            StatusLine.Text = $"{status}{pls.Count} playlist(s)";
            await AppState.RefreshPlaylistInfoAsync();
            ShowList(pls);
        }
        finally { Loading.IsActive = false; }
    }

    private void ShowList(List<MyPlaylist> pls)
    {
        List.ItemsSource = pls;
        EmptyPanel.Visibility = pls.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns 0 when the sender isn't a FrameworkElement or its Tag isn't a boxed long; a boxed
    /// int such as 5 also gives 0.
    /// </summary>
    private static long Tag(object sender) => (sender as FrameworkElement)?.Tag is long l ? l : 0;

    /// <summary>Runs an authed mutation, re-logging in once if the stored token was rejected.</summary>
    private async Task<(bool Ok, string? Error)> AuthedMutate(Func<string, Task<(bool Ok, string? Error)>> call)
    {
        var token = await EnsureTokenAsync();
        if (token == null) return (false, "Not signed in.");
        var (ok, err) = await call(token);
        // The retry is decided from the error text: "HTTP 401" or "Token expired" match, while any
        // other failure is returned unchanged without a retry.
        if (!ok && err != null && (err.Contains("token", StringComparison.OrdinalIgnoreCase)
            || err.Contains("expired", StringComparison.OrdinalIgnoreCase)
            || err.Contains("denied", StringComparison.OrdinalIgnoreCase)
            || err.Contains("401")))
        {
            AppState.MyToken = null;
            // The call is repeated only if the re-login succeeds; otherwise the first error is
            // returned.
            if ((token = await EnsureTokenAsync()) != null) (ok, err) = await call(token);
        }
        return (ok, err);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        Loading.IsActive = true;
        // Tag(sender) is read inside the lambda, so it runs again if AuthedMutate retries the
        // call.
        var (ok, err) = await AuthedMutate(t => AppState.Api.MyActivateAsync(t, Tag(sender)));
        Loading.IsActive = false;
        if (!ok) { await Msg("Couldn't activate", err); return; }
        // After activation succeeds, the main window reloads its active provider; the list itself
        // isn't refreshed.
        App.Main?.ReloadActiveProvider();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The id is read before the confirmation dialog so it is fixed across the awaits that
        // follow.
        var id = Tag(sender);
        // Cancel is the default button, so pressing Enter doesn't delete.
        var confirm = new ContentDialog
        {
            Title = "Delete playlist?",
            Content = "This removes the playlist from your account.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        var (ok, err) = await AuthedMutate(t => AppState.Api.MyDeleteAsync(t, id));
        if (!ok) { await Msg("Couldn't delete", err); return; }
        // The list is reloaded from the server instead of removing the item locally.
        await LoadAsync();
    }

    /// <summary>
    /// Fire-and-forget: the click handler doesn't wait for the editor dialog.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e) => _ = ShowEditorAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        var id = Tag(sender);
        // If the id isn't in the current list, pl is null and the editor opens in add mode.
        var pl = (List.ItemsSource as List<MyPlaylist>)?.FirstOrDefault(p => p.Id == id);
        await ShowEditorAsync(pl);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Drop the stored token so the reload signs in afresh.
        AppState.MyToken = null;
        await LoadAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();

    private async Task ShowEditorAsync(MyPlaylist? existing)
    {
        // Fields are prefilled from the existing playlist; the password box always starts empty.
        var name = new TextBox { Header = "Name", Text = existing?.Name ?? "", PlaceholderText = "My Playlist" };
        var typeBox = new ComboBox { Header = "Type", Width = 160 };
        typeBox.Items.Add("Xtream Codes");
        typeBox.Items.Add("M3U URL");
        // Only the type "m3u" selects the M3U entry; any other value, null included, selects
        // Xtream Codes.
        typeBox.SelectedIndex = (existing?.Type == "m3u") ? 1 : 0;
        var portal = new TextBox { Header = "Portal URL", Text = existing?.PortalUrl ?? "", PlaceholderText = "http://host:port" };
        var user = new TextBox { Header = "Username", Text = existing?.Username ?? "" };
        var pass = new PasswordBox { Header = "Password" };
        var m3u = new TextBox { Header = "M3U URL", Text = existing?.M3uUrl ?? "", PlaceholderText = "http://…/get.php?…" };
        var epg = new TextBox { Header = "EPG URL (optional)", Text = existing?.EpgUrl ?? "" };
        var error = new TextBlock { Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"], TextWrapping = TextWrapping.Wrap };
        // Hidden fields keep their text, but the save body only includes the fields of the
        // selected type.
        void ApplyType()
        {
            var xtream = typeBox.SelectedIndex == 0;
            user.Visibility = pass.Visibility = portal.Visibility = xtream ? Visibility.Visible : Visibility.Collapsed;
            m3u.Visibility = epg.Visibility = xtream ? Visibility.Collapsed : Visibility.Visible;
        }
        typeBox.SelectionChanged += (_, _) => ApplyType();
        ApplyType();

        var checkingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed
        };
        checkingPanel.Children.Add(new ProgressRing { IsActive = true, Width = 22, Height = 22 });
        checkingPanel.Children.Add(new TextBlock { Text = "Checking playlist…", VerticalAlignment = VerticalAlignment.Center });

        var panel = new StackPanel { Spacing = 10, Width = 360 };
        // This order sets the layout, with the checking spinner above the inputs and the error
        // text last.
        foreach (UIElement child in new UIElement[] { checkingPanel, name, typeBox, portal, user, pass, m3u, epg, error })
            panel.Children.Add(child);
        var dialog = new ContentDialog
        {
            Title = existing == null ? "Add playlist" : "Edit playlist",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // These controls are disabled while a save is running and enabled again whatever the
        // outcome.
        Control[] inputs = { name, typeBox, portal, user, pass, m3u, epg };
        dialog.PrimaryButtonClick += async (d, args) =>
        {
            // The deferral keeps the dialog waiting for the async save; the finally block
            // completes it on every path.
            var deferral = args.GetDeferral();
            error.Text = "";
            checkingPanel.Visibility = Visibility.Visible;
            foreach (var c in inputs) c.IsEnabled = false;   // inputs lock while saving
            try
            {
                var token = await EnsureTokenAsync();
                // Setting args.Cancel keeps the dialog open so the error stays visible; a save
                // isn't retried after a re-login the way the list actions are.
                if (token == null) { error.Text = "Not signed in."; args.Cancel = true; return; }
                // Text fields are trimmed but the password is sent exactly as typed.
                object body = typeBox.SelectedIndex == 0
                    ? new { kind = "xtream", name = name.Text.Trim(), portalUrl = portal.Text.Trim(), username = user.Text.Trim(), password = pass.Password }
                    : new { kind = "m3u", name = name.Text.Trim(), m3uUrl = m3u.Text.Trim(), epgUrl = epg.Text.Trim() };
                (bool ok, string? err) res;
                if (existing == null)
                    res = await AppState.Api.MyCreateAsync(token, body);
                else
                    res = await AppState.Api.MyUpdateAsync(token, existing.Id, body);
                if (!res.ok) { error.Text = res.err ?? "Save failed."; args.Cancel = true; return; }
            }
            finally
            {
                checkingPanel.Visibility = Visibility.Collapsed;
                foreach (var c in inputs) c.IsEnabled = true;
                deferral.Complete();
            }
        };

        // A failed save cancels the close, so a Primary result here means the server accepted it.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) await LoadAsync();
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        var id = Tag(sender);
        var pl = (List.ItemsSource as List<MyPlaylist>)?.FirstOrDefault(p => p.Id == id);
        if (pl != null) _ = ShowInfoAsync(pl);
    }

    /// <summary>
    /// Shows the playlist's account details: status, server, expiry, connections and content counts.
    /// </summary>
    private async Task ShowInfoAsync(MyPlaylist pl)
    {
        // prov can be null, and every later use checks for that.
        var prov = AppState.NormalizeForPlayback(new Provider { Type = pl.Type, PortalUrl = pl.PortalUrl, Username = pl.Username, Password = pl.Password, M3uUrl = pl.M3uUrl });
        var panel = new StackPanel { Spacing = 9, Width = 380 };

        // The dialog opens at once with a spinner; account info fills in once the server answers.
        var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        loading.Children.Add(new ProgressRing { IsActive = true, Width = 22, Height = 22 });
        loading.Children.Add(new TextBlock { Text = "Loading playlist info…", VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(loading);

        var dialog = new ContentDialog
        {
            Title = pl.Name,
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        // Not awaited, so the dialog stays open while the rest of this method fills its panel.
        _ = dialog.ShowAsync();

        XtreamUserInfo? ui = null;
        // A failure is ignored and ui stays null, which leads to the diagnosis path below.
        try { if (prov != null) ui = await AppState.Api.GetUserInfoAsync(prov); } catch { }
        var provKey = prov != null ? ProviderKey.For(prov) : "";
        // Catalog counts belong to this playlist only when it is the active one, its key matches
        // the loaded catalog and live channels are present.
        var contentLoaded = pl.IsActive && AppState.Catalog.CurrentKey == provKey && AppState.Catalog.LiveCount > 0;
        // No account info and nothing loaded: find out why the playlist isn't answering.
        Diagnosis? diag = null;
        // The diagnosis runs only when neither account info nor loaded content is available.
        if (ui == null && prov != null && !contentLoaded)
            try { diag = await ProviderDiagnosis.RunAsync(prov); } catch { }
        // Only the Dead, Blocked and Empty kinds count as broken; other diagnoses can still add a
        // note.
        var broken = diag is { Kind: ProviderIssue.Dead or ProviderIssue.Blocked or ProviderIssue.Empty };

        panel.Children.Remove(loading);

        var secBrush = (Brush)Application.Current.Resources["TextSecondaryBrush"];
        var okBrush = (Brush)Application.Current.Resources["AccentGreenBrush"];
        var badBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 107, 107));

        // An expired account is as much a problem as an unreachable server — flag it the same way
        // (red, ⚠) instead of a reassuring green check, and keep the raw status line (e.g. "Expired")
        // alongside the friendlier expiry wording.
        var exp = ui?.ExpUnix;
        // A missing or zero expiry means no expiry; the comparison is done in UTC.
        var expired = exp is > 0 && DateTimeOffset.FromUnixTimeSeconds(exp.Value) < DateTimeOffset.UtcNow;

        // Expiry takes precedence: an expired account shows the expired heading even when the
        // diagnosis also found a problem.
        panel.Children.Add(new TextBlock
        {
            Text = expired ? "⚠ Playlist expired" : broken ? "⚠ " + diag!.Title : "✓ Playlist active",
            FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = expired || broken ? badBrush : okBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        string server = "—";
        if (!string.IsNullOrEmpty(prov?.PortalUrl) && Uri.TryCreate(prov!.PortalUrl, UriKind.Absolute, out var uri)) server = uri.Authority;
        else if (!string.IsNullOrEmpty(pl.M3uUrl) && Uri.TryCreate(pl.M3uUrl, UriKind.Absolute, out var uri2)) server = uri2.Authority;
        Row("Type", (pl.Type ?? "").ToUpper(), null);
        Row("Server", server, null);
        if (!string.IsNullOrEmpty(ui?.Status)) Row("Status", ui!.Status, null);
        if (exp is > 0)
        {
            var expDate = DateTimeOffset.FromUnixTimeSeconds(exp.Value).LocalDateTime;
            // An expired account shows only the date in red; otherwise the date is followed by
            // AppState.ExpirySpan in green.
            Row("Expiry", expired ? $"Expired on {expDate:MMM d, yyyy}" : $"{expDate:MMM d, yyyy}  ·  {AppState.ExpirySpan(exp.Value)}", expired ? badBrush : okBrush);
        }
        else if (ui != null) Row("Expiry", "Unlimited / no expiry");
        // The trial flag is compared as the string "1".
        if (ui?.IsTrial == "1") Row("Account", "Trial");
        if (!string.IsNullOrEmpty(ui?.MaxConnections)) Row("Max connections", ui!.MaxConnections!);
        if (!string.IsNullOrEmpty(ui?.ActiveCons)) Row("Active now", ui!.ActiveCons!);
        if (!string.IsNullOrEmpty(pl.ResellerName)) Row("Provider", pl.ResellerName!);
        // The notes explain a missing info section, so they only appear when there is no account
        // info and no loaded content.
        if (ui == null && !contentLoaded)
        {
            if (broken) Row("Note", diag!.Body, badBrush);
            else if (string.IsNullOrEmpty(pl.Type) || (pl.Type == "m3u" && prov?.Type != "xtream"))
                Row("Note", "Raw M3U playlist — account details aren't available.");
            else if (diag?.Body is { } note) Row("Note", note);
        }

        // This repeats the contentLoaded condition; when it holds, counts come from the catalog
        // already loaded.
        if (pl.IsActive && AppState.Catalog.CurrentKey == (prov != null ? ProviderKey.For(prov) : "") && AppState.Catalog.LiveCount > 0)
        {
            Row("Live channels", $"{AppState.Catalog.LiveCount:N0}");
            Row("Movies", $"{AppState.Catalog.MovieCount:N0}");
            Row("Series", $"{AppState.Catalog.SeriesCount:N0}");
        }
        else if (prov?.Type == "xtream" && !expired)
        {
            // Explicit user action — no background fetching of large catalogs.
            var loadBtn = new Button { Content = "Load content counts", Margin = new Thickness(0, 6, 0, 0) };
            // The button is offered only for Xtream providers that haven't expired.
            panel.Children.Add(loadBtn);
            loadBtn.Click += async (_, _) =>
            {
                loadBtn.IsEnabled = false; loadBtn.Content = "Counting…";
                int live = 0, mov = 0, ser = 0;
                try
                {
                    var tLive = AppState.Api.GetLiveStreamsAsync(prov!);
                    var tVod = AppState.Api.GetVodAsync(prov!);
                    var tSeries = AppState.Api.GetSeriesAsync(prov!);
                    // The three requests run at the same time; if any of them throws, all three
                    // counts stay zero.
                    await Task.WhenAll(tLive, tVod, tSeries);
                    live = tLive.Result.Count; mov = tVod.Result.Count; ser = tSeries.Result.Count;
                }
                catch { }
                // Nothing counted (a failed request gives an empty list or throws): no counts are
                // shown as if real, and the button stays for another try.
                if (live + mov + ser == 0) { loadBtn.IsEnabled = true; loadBtn.Content = "Couldn't count — try again"; return; }
                // The button is removed only once at least one count is non-zero.
                panel.Children.Remove(loadBtn);
                Row("Live channels", CountLabel(live), null);
                Row("Movies", CountLabel(mov), null);
                Row("Series", CountLabel(ser), null);
            };
        }

        // Each row is a two-column grid with a 140-pixel label column; with no brush, the value
        // keeps the default foreground.
        void Row(string label, string value, Brush? vb = null)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, FontSize = 13, Foreground = secBrush });
            var v = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            if (vb != null) v.Foreground = vb;
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
            panel.Children.Add(grid);
        }
    }

    /// <summary>
    /// A null body is shown as an empty message.
    /// </summary>
    private Task Msg(string title, string? body) => new ContentDialog
    {
        Title = title, Content = body ?? "", CloseButtonText = "OK", XamlRoot = XamlRoot
    }.ShowAsync().AsTask();

    /// <summary>
    /// Appends "+" at or above 40000, e.g. 40000 gives "40,000+" and 39999 gives "39,999"; the
    /// separator follows the current culture.
    /// </summary>
    internal static string CountLabel(int n) => $"{n:N0}{(n >= 40000 ? "+" : "")}";
}
