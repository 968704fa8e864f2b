/*
 * Builds a sort menu from the Sorts table plus 7+ and 8+ rating toggles. Every change writes to
 * SettingsStore under movie or series keys, chosen by IsSeries, and saves at once. Sync then
 * redraws the controls and Changed is raised. Callers read SortKey and call Passes to filter their
 * own lists.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelviLio.Services;

namespace SelviLio.Controls;

/// <summary>Sort dropdown + 7+/8+ minimum-rating chips. The caller subscribes to Changed and
/// applies SortKey + Passes to its own list.</summary>
public sealed partial class RatingChips : UserControl
{
	/// <summary>
	/// The key is what gets stored and matched against item Tags; the label is only displayed.
	/// </summary>
	static readonly (string key, string label)[] Sorts =
	{
		("latest", "Latest"), ("az", "A-Z"), ("rating", "★ High → Low"), ("added", "Provider order")
	};

	bool _series;
	/// <summary>Per-context preferences: series has its own sort and threshold.</summary>
	public bool IsSeries { get => _series; set { _series = value; Sync(); } }

	public event Action Changed;
	public event Action DownPressed;

	public RatingChips()
	{
		InitializeComponent();
		foreach (var (key, label) in Sorts)
		{
			var item = new RadioMenuFlyoutItem { Text = label, Tag = key, GroupName = "sort" };
			item.Click += (_, _) => { SortKey = key; Sync(); Changed?.Invoke(); };
			SortMenu.Items.Add(item);
		}
		Root.KeyDown += (_, e) =>
		{
			// Down is only consumed when a handler is attached; otherwise it routes normally.
			if (e.Key == Windows.System.VirtualKey.Down && DownPressed != null)
			{
				e.Handled = true;
				DownPressed();
			}
		};
		Sync();
	}

	public string SortKey
	{
		// Read live from SettingsStore each time, with no cached copy.
		get => _series ? SettingsStore.Current.SortSeries : SettingsStore.Current.SortMovies;
		private set
		{
			if (_series) SettingsStore.Current.SortSeries = value;
			else SettingsStore.Current.SortMovies = value;
			SettingsStore.Save();
		}
	}
	public int MinRating
	{
		get => _series ? SettingsStore.Current.MinRatingSeries : SettingsStore.Current.MinRatingMovies;
		private set
		{
			if (_series) SettingsStore.Current.MinRatingSeries = value;
			else SettingsStore.Current.MinRatingMovies = value;
			SettingsStore.Save();
		}
	}

	/// <summary>True when the title shows for the active threshold.</summary>
	public bool Passes(string rating) => Ratings.Passes(rating, MinRating);

	public void FocusFirst() => SortBtn.Focus(FocusState.Programmatic);

	void Min_Click(object sender, RoutedEventArgs e)
	{
		int v = sender == Min7 ? 7 : 8;
		// Clicking 8 while 7 is on sets 8, and Sync then unchecks Min7; unchecking either toggle
		// stores 0.
		MinRating = ((Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)sender).IsChecked == true ? v : 0;
		Sync();
		Changed?.Invoke();
	}

	void Sync()
	{
		var key = SortKey;
		// For keys not in Sorts, FirstOrDefault returns a default tuple with a null label. So
		// "number" shows "Number", "za" shows "Z-A", and any other key shows "Provider order".
		SortText.Text = Sorts.FirstOrDefault(s => s.key == key).label
						?? (key == "number" ? "Number" : key == "za" ? "Z-A" : "Provider order");
		foreach (var o in SortMenu.Items.OfType<RadioMenuFlyoutItem>())
			o.IsChecked = (string)o.Tag == key;
		Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(SortBtn, "Sort: " + SortText.Text);
		Min7.IsChecked = MinRating == 7;
		Min8.IsChecked = MinRating == 8;
	}
}
