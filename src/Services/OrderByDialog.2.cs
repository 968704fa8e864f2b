/*
 * Shows a modal picker of sort orders and returns the chosen key string, using the same keys that
 * Sorter.Apply handles. The rating option appears only when the caller allows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelviLio.Services;

public static class OrderByDialog
{
    /// <summary>Returns the chosen order key ("added"/"number"/"rating"/"az"/"za"), or null if cancelled.</summary>
    public static async Task<string> ShowAsync(XamlRoot root, string current, bool allowRating)
    {
        var keys = new List<(string key, string label)>
        {
            ("added", "Order by added"),
            ("number", "Order by number"),
        };
        // The rating option sits between "number" and "az" and only appears when allowRating is
        // true.
        if (allowRating) keys.Add(("rating", "Order by rating"));
        keys.Add(("az", "Order by A-Z"));
        keys.Add(("za", "Order by Z-A"));

        var panel = new StackPanel { Spacing = 4 };
        var radios = new List<RadioButton>();
        foreach (var (key, label) in keys)
        {
            // A shared GroupName makes the buttons mutually exclusive. If current matches no key,
            // no button starts checked.
            var r = new RadioButton { Content = label, Tag = key, GroupName = "ob", IsChecked = key == current };
            radios.Add(r);
            panel.Children.Add(r);
        }

        var dlg = new ContentDialog
        {
            Title = "Order By",
            Content = panel,
            PrimaryButtonText = "Yes",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        var result = await dlg.ShowAsync();
        // Any result other than the primary button, including Cancel, yields null.
        if (result != ContentDialogResult.Primary) return null;
        // If nothing is checked, the caller's current key is returned unchanged. For example,
        // current "rating" with allowRating false gives back "rating".
        return radios.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? current;
    }
}
