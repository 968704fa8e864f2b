/*
 * Shows a modal sort picker and returns the chosen sort key. It builds a keyed list of options,
 * renders each option as a radio button in a ContentDialog, and shows the dialog through
 * Dialogs.ShowAsync. On Yes it returns the key of the checked button; otherwise it returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace SelviLio.Services;

/// <summary>Диалог сортировки «Yes/Cancel» как в Stremio: radio-выбор, Enter = Yes, Esc = Cancel.
/// При <paramref name="allowRating"/> = false пункт «Order by rating» не показывается — для списков без
/// числовых рейтингов (например, каналы Xtream, где рейтинга нет вообще).</summary>
public static class OrderByDialog
{
    public static async Task<string?> ShowAsync(XamlRoot root, string current, bool allowRating)
    {
        var options = new List<(string Key, string Label)>
        {
            ("added",  "Order by added"),
            ("number", "Order by number"),
        };
        // The order in which options are added is the order they are displayed, so the rating
        // option sits between number and A-Z when it is allowed.
        if (allowRating) options.Add(("rating", "Order by rating"));
        options.Add(("az", "Order by A-Z"));
        options.Add(("za", "Order by Z-A"));

        var panel = new StackPanel { Spacing = 4 };
        var radios = new List<RadioButton>();
        foreach (var (key, label) in options)
        {
            // The shared GroupName lets only one button be checked at a time. If current matches
            // no key, no button starts checked.
            var rb = new RadioButton { Content = label, Tag = key, GroupName = "ob", IsChecked = key == current };
            radios.Add(rb);
            panel.Children.Add(rb);
        }
        var dlg = new ContentDialog
        {
            Title               = "Order By",
            Content             = panel,
            PrimaryButtonText   = "Yes",
            CloseButtonText     = "Cancel",
            DefaultButton       = ContentDialogButton.Primary,
            XamlRoot            = root,
        };
        var r = await Dialogs.ShowAsync(dlg);
        // Any result other than the primary button, such as Cancel, returns null to mean the order
        // stays as it is.
        if (r != ContentDialogResult.Primary) return null;
        // If no button is checked, current is returned unchanged.
        return radios.FirstOrDefault(v => v.IsChecked == true)?.Tag as string ?? current;
    }
}
