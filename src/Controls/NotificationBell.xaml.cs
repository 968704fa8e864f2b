/*
 * Shows an unread badge and a flyout of notifications fetched from AppState.Api. A load runs when
 * the control is loaded and then every 60 seconds until it is unloaded. Each load refills the
 * bound collection and sets the badge on the dispatcher queue. Opening the flyout, marking all
 * read and clearing all each set the badge to zero locally, next to their server calls.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Models;
using SelviLio.Services;

namespace SelviLio.Controls;

/// <summary>Notification bell: a red badge with the unread count and a flyout listing
/// the notifications.</summary>
public sealed partial class NotificationBell : UserControl
{
	/// <summary>
	/// Bound once as BellList's ItemsSource, so it is cleared and refilled in place and never
	/// replaced.
	/// </summary>
	readonly ObservableCollection<AppNotification> _notifs = new();
	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };

	public NotificationBell()
	{
		InitializeComponent();
		BellList.ItemsSource = _notifs;
		BellFlyout.Opened += async (_, _) => await OnBellOpenedAsync();
		_timer.Tick += async (_, _) => await LoadAsync();
		// The first load waits for Loaded, and the timer only ticks between Loaded and Unloaded.
		Loaded += (_, _) => { _ = LoadAsync(); _timer.Start(); };
		Unloaded += (_, _) => _timer.Stop();
	}

	async Task LoadAsync()
	{
		var res = await AppState.Api.GetNotificationsAsync();
		// A null response leaves the current list and badge as they were.
		if (res == null) return;
		DispatcherQueue.TryEnqueue(() =>
		{
			_notifs.Clear();
			foreach (var n in res.Notifications) _notifs.Add(n);
			BellEmpty.Visibility = _notifs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			// The badge shows the server's Unread count, not the number of listed items.
			UpdateBadge(res.Unread);
		});
	}

	void UpdateBadge(int unread)
	{
		// For example, 150 shows "99+" and 5 shows "5"; zero or less hides the badge.
		BellBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
		BellBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
	}

	async Task OnBellOpenedAsync()
	{
		// With an empty list, opening the flyout sends no mark-read call.
		if (_notifs.Count == 0) return;
		UpdateBadge(0);
		await AppState.Api.MarkNotificationsReadAsync();
	}

	async void MarkAllRead_Click(object sender, RoutedEventArgs e)
	{
		UpdateBadge(0);
		await AppState.Api.MarkNotificationsReadAsync();
		// Reloads so that the list and badge match the server after marking.
		await LoadAsync();
	}

	async void Notif_ItemClick(object sender, ItemClickEventArgs e)
	{
		if (e.ClickedItem is not AppNotification n) return;
		BellFlyout.Hide();

		var dlg = new ContentDialog { Title = n.Sender };
		var panel = new StackPanel { Spacing = 8 };
		// A null message is shown as empty text.
		panel.Children.Add(new TextBlock { Text = n.Message ?? "", TextWrapping = TextWrapping.Wrap });
		panel.Children.Add(new TextBlock
		{
			Text = n.Ago, FontSize = 11,
			Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"]
		});
		dlg.Content = panel;
		dlg.CloseButtonText = "Close";
		dlg.XamlRoot = XamlRoot;
		await Dialogs.ShowAsync(dlg);
	}

	async void ClearAll_Click(object sender, RoutedEventArgs e)
	{
		BellFlyout.Hide();
		var dlg = new ContentDialog
		{
			Title = "Clear all notifications?",
			Content = "This permanently deletes all your notifications. This can't be undone.",
			PrimaryButtonText = "Clear all",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = XamlRoot
		};
		// Only the primary button proceeds; because DefaultButton is Close, Enter cancels.
		if (await Dialogs.ShowAsync(dlg) != ContentDialogResult.Primary) return;
		await AppState.Api.ClearNotificationsAsync();
		// The local list is emptied directly instead of being reloaded from the server.
		_notifs.Clear();
		BellEmpty.Visibility = Visibility.Visible;
		UpdateBadge(0);
	}
}
