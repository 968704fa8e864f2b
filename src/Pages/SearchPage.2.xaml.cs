/*
 * Search results as data objects grouped into titled sections, with computed properties turning a
 * hit's logo and kind into a poster image and badge brush.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using SelviLio.Models;
using SelviLio.Services;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;

namespace SelviLio.Pages;

public sealed class SearchHit
{
    public string Title { get; set; } = "";
    public string Badge { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? Logo { get; set; }
    public string? Url { get; set; }
    public SeriesItem? Series { get; set; }
    public VodItem? Movie { get; set; }

    /// <summary>
    /// Recomputed from Logo on every read.
    /// </summary>
    public ImageSource? PosterImage => SafeImage.From(Logo);
    /// <summary>
    /// Kind is matched exactly; any other value, including the empty default, gets the last color,
    /// and every read builds a new brush.
    /// </summary>
    public Brush BadgeBrush => new SolidColorBrush(Kind switch
    {
        "live" => ColorHelper.FromArgb(0xFF, 0xE5, 0x48, 0x4D),
        "movie" => ColorHelper.FromArgb(0xFF, 0x3B, 0x82, 0xF6),
        "series" => ColorHelper.FromArgb(0xFF, 0x8B, 0x5C, 0xF6),
        _ => ColorHelper.FromArgb(0xFF, 0x44, 0xD6, 0xFF)
    });
}

public sealed class SearchSection
{
    public string Title { get; set; } = "";
    public List<SearchHit> Items { get; set; } = new();
}
