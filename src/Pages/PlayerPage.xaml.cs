using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using SelviLio.Models;

namespace SelviLio.Pages;

/// <summary>The player: one title, or an episode of the series in AppState.CurrentEpisodes.</summary>
public sealed partial class PlayerPage : Page
{
    /// <summary>What MainWindow hands the page: the address and the title shown over it.</summary>
    public sealed record Request(string Url, string Title);

    /// <summary>The title an episode plays under: "Show - S1E2  Title", as recents save it.</summary>
    public static string EpisodeTitle(string seriesName, Episode ep) => seriesName + " - " + ep.Display;

    public PlayerPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is Request r) TitleText.Text = r.Title;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Main?.GoBack();
}
