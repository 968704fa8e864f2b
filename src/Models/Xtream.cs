/*
 * Holds the data models that System.Text.Json fills from an IPTV panel's JSON, covering live
 * channels, categories, movies, series, episodes and programme guide entries. Panel fields map
 * through JsonPropertyName, and the JsonIgnore properties derive display text, images and
 * Visibility values for XAML bindings. Those derived properties are getters that recompute on
 * every read, so a binding that reads them again sees current download and watch state. Guide
 * entries decode base64 text and Unix-second timestamps, and the movie and series detail classes
 * share XtreamJson for backdrop and year parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SelviLio.Models;

/// <summary>
/// A live channel row from the panel's stream list, with its logo and archive badge derived for
/// display.
/// </summary>
public sealed class Channel
{
    [JsonPropertyName("stream_id")] public int StreamId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stream_icon")] public string? Logo { get; set; }
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }
    [JsonPropertyName("tv_archive")] public int TvArchive { get; set; }
    /// <summary>
    /// This has no JsonIgnore, so it is written and read back with the panel fields even though the
    /// panel does not supply it.
    /// </summary>
    public string StreamUrl { get; set; }

    [JsonIgnore] public ImageSource? LogoImage => SafeImage.From(Logo);
    /// <summary>
    /// Only a tv_archive value of exactly 1 shows the badge; 0 or any other number collapses it.
    /// </summary>
    [JsonIgnore] public Visibility ArchiveVis => TvArchive == 1 ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class VodInfoResponse
{
    [JsonPropertyName("info")] public VodInfo? Info { get; set; }
    [JsonPropertyName("movie_data")] public VodMovieData? MovieData { get; set; }
}

public sealed class SeriesInfoResponse
{
    [JsonPropertyName("info")] public SeriesMeta? Info { get; set; }
    /// <summary>
    /// Each key maps to a list of episodes. Deserialization leaves each Episode.Season empty, so
    /// the code that walks this map must assign it.
    /// </summary>
    [JsonPropertyName("episodes")] public Dictionary<string, List<Episode>>? Episodes { get; set; }
}
public sealed class EpgResponse
{
    /// <summary>
    /// The initializer means a response without epg_listings yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("epg_listings")] public List<EpgItem> Listings { get; set; } = new();
}

public sealed class EpgItem
{
    [JsonPropertyName("title")] public string? TitleB64 { get; set; }
    [JsonPropertyName("description")] public string? DescB64 { get; set; }
    [JsonPropertyName("start_timestamp")] public string? StartTs { get; set; }
    [JsonPropertyName("stop_timestamp")] public string? StopTs { get; set; }
    [JsonPropertyName("has_archive")] public int HasArchive { get; set; }

    /// <summary>
    /// Turns the panel's base64 text into UTF-8. Null or empty input gives "". Input that is not
    /// valid base64 (for example, one containing '!') throws, and the raw text is returned
    /// unchanged.
    /// </summary>
    private static string Dec(string? b64)
    {
        if (string.IsNullOrEmpty(b64)) return "";
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch { return b64; }
    }

    [JsonIgnore] public string Title => Dec(TitleB64);
    [JsonIgnore] public string Description => Dec(DescB64);
    /// <summary>
    /// Reads the string as whole Unix seconds. A missing or non-numeric value gives null instead of
    /// throwing.
    /// </summary>
    [JsonIgnore] public DateTimeOffset? Start => long.TryParse(StartTs, out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
    [JsonIgnore] public DateTimeOffset? Stop => long.TryParse(StopTs, out var s) ? DateTimeOffset.FromUnixTimeSeconds(s) : null;
    /// <summary>
    /// Formats both ends in local time, for example "20:00 – 21:30". With no start it is ""; with a
    /// start but no stop it ends in a bare dash.
    /// </summary>
    [JsonIgnore] public string TimeRange
    {
        get
        {
            var from = Start?.LocalDateTime.ToString("HH:mm") ?? "";
            var to = Stop?.LocalDateTime.ToString("HH:mm") ?? "";
            return from.Length == 0 ? "" : $"{from} – {to}";
        }
    }
    /// <summary>
    /// Needs the panel's archive flag and a stop time already past, so a programme still airing is
    /// never offered as catch-up.
    /// </summary>
    [JsonIgnore] public bool CanCatchup => HasArchive == 1 && Stop is { } st && st < DateTimeOffset.UtcNow;
    /// <summary>
    /// Treats the slot as half-open: it is live from its start up to, but not including, its stop.
    /// DateTimeOffset compares instants, so mixing UTC and local offsets is harmless here.
    /// </summary>
    [JsonIgnore] public bool IsNow => Start is { } a && Stop is { } b && a <= DateTimeOffset.UtcNow && DateTimeOffset.UtcNow < b;
    /// <summary>
    /// Trim drops the three-space gap when TimeRange is empty, leaving just the title.
    /// </summary>
    [JsonIgnore] public string Display => $"{TimeRange}   {Title}".Trim();
    /// <summary>
    /// IsNow and CanCatchup cannot both hold, because one needs now before the stop and the other
    /// needs the stop already past, so the order only picks which test runs first.
    /// </summary>
    [JsonIgnore] public string TagText =>
        IsNow ? "● LIVE" :
        CanCatchup ? "Catch-up" : "";
    [JsonIgnore] public string DayShort => Start?.LocalDateTime.ToString("ddd, MMM d") ?? "";
    /// <summary>
    /// Visible exactly when TagText is non-empty.
    /// </summary>
    [JsonIgnore] public Visibility TagVis => (IsNow || CanCatchup) ? Visibility.Visible : Visibility.Collapsed;
}
public sealed class XtreamCategory
{
    [JsonPropertyName("category_id")] public string CategoryId { get; set; } = "";
    [JsonPropertyName("category_name")] public string CategoryName { get; set; } = "";
}

public sealed class SeriesInfo
{
    [JsonPropertyName("episodes")] public Dictionary<string, List<Episode>>? Episodes { get; set; }
}

public sealed class Episode
{
    [JsonPropertyName("id"), JsonConverter(typeof(SelviLio.Services.FlexibleStringConverter))] public string Id { get; set; } = "";
    /// <summary>
    /// Kept as object because panels send the number either as a JSON number or a string.
    /// Interpolation prints its raw text either way, so Season "1" and episode 3 give "S1E3".
    /// </summary>
    [JsonPropertyName("episode_num")] public object? EpisodeNum { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("container_extension")] public string? Ext { get; set; }
    [JsonPropertyName("info")] public System.Text.Json.JsonElement? InfoRaw { get; set; }
    [JsonIgnore] public string StreamUrl { get; set; }
    /// <summary>
    /// Takes info.movie_image only when info is an object and the field is a string. The value must
    /// then trim to an absolute http or https URI, or the result is null. A new BitmapImage is
    /// built on each read, and a constructor failure also yields null.
    /// </summary>
    [JsonIgnore] public ImageSource? Image
    {
        get
        {
            string? url = null;
            if (InfoRaw is { } info && info.ValueKind == System.Text.Json.JsonValueKind.Object &&
                info.TryGetProperty("movie_image", out var img) && img.ValueKind == System.Text.Json.JsonValueKind.String)
                url = img.GetString();
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            try { return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(u); }
            catch { return null; }
        }
    }
    /// <summary>
    /// Left empty, the labels below read like "SE3".
    /// </summary>
    [JsonIgnore] public string Season { get; set; } = "";
    [JsonIgnore] public string EpLabel => $"S{Season}E{EpisodeNum}";
    [JsonIgnore] public string Display => $"S{Season}E{EpisodeNum}  {Title}".Trim();
    /// <summary>The row itself, carried by its download button's Tag.</summary>
    [JsonIgnore] public Episode Self => this;
    /// <summary>
    /// Follows the row's download button: a finished download plays offline, one in the queue
    /// opens Downloads, else the episode is queued.
    /// </summary>
    [JsonIgnore] public string DlLabel => SelviLio.Services.AppState.Downloads.Find(StreamUrl) switch
    {
        null => "Download episode",
        { IsDone: true } => "Play offline",
        _ => "In Downloads",
    };
    /// <summary>
    /// Picks one glyph for a finished download and the other for a queued one or none at all.
    /// </summary>
    [JsonIgnore] public string DlGlyph => SelviLio.Services.AppState.Downloads.Find(StreamUrl)?.IsDone == true ? "\uE73E" : "\uE896";
    /// <summary>
    /// A null StreamUrl is passed as "", and the stored progress is multiplied by 100 for a
    /// percent-based bar.
    /// </summary>
    [JsonIgnore] public double ProgressPct => SelviLio.Services.SettingsStore.Progress(StreamUrl ?? "") * 100;
    /// <summary>
    /// The bar shows only once some progress above zero is stored.
    /// </summary>
    [JsonIgnore] public Visibility ProgressVis => ProgressPct > 0 ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public Visibility WatchedVis => SelviLio.Services.SettingsStore.Finished(StreamUrl ?? "") ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class VodItem
{
    [JsonPropertyName("stream_id")] public int StreamId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stream_icon")] public string? Cover { get; set; }
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }
    [JsonPropertyName("rating")] public string Rating { get; set; } = "";
    [JsonPropertyName("container_extension")] public string? Ext { get; set; }
    /// <summary>
    /// Set from the list, and kept in the catalogue's disk cache like Channel.StreamUrl.
    /// </summary>
    public string? StreamUrl { get; set; }

    [JsonIgnore] public ImageSource? CoverImage => SafeImage.From(Cover);
    /// <summary>
    /// Exposes the cover under the same name Channel uses for its logo.
    /// </summary>
    [JsonIgnore] public ImageSource? LogoImage => CoverImage;
    [JsonIgnore] public string RatingText => SelviLio.Services.Ratings.Badge(Rating);
    /// <summary>
    /// Hidden whenever Ratings.Badge returns an empty string for this rating.
    /// </summary>
    [JsonIgnore] public Visibility RatingVis => RatingText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public double ProgressPct => SelviLio.Services.SettingsStore.Progress(StreamUrl ?? "") * 100;
    [JsonIgnore] public Visibility ProgressVis => ProgressPct > 0 ? Visibility.Visible : Visibility.Collapsed;
    [JsonIgnore] public Visibility WatchedVis => SelviLio.Services.SettingsStore.Finished(StreamUrl ?? "") ? Visibility.Visible : Visibility.Collapsed;
}

public sealed class SeriesItem
{
    [JsonPropertyName("series_id")] public int SeriesId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("plot")] public string? Plot { get; set; }
    [JsonPropertyName("rating")] public string Rating { get; set; } = "";
    [JsonPropertyName("category_id")] public string? CategoryId { get; set; }

    [JsonIgnore] public ImageSource? CoverImage => SafeImage.From(Cover);
    [JsonIgnore] public string RatingText => SelviLio.Services.Ratings.Badge(Rating);
    [JsonIgnore] public Visibility RatingVis => RatingText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>The "info" object of get_vod_info.</summary>
public sealed class VodInfo
{
    /// <summary>
    /// Panels send backdrop_path as an array of URLs (some as one string), so it is kept raw like
    /// Episode.InfoRaw and the first URL is read from it.
    /// </summary>
    [JsonPropertyName("backdrop_path")] public System.Text.Json.JsonElement? BackdropRaw { get; set; }
    [JsonPropertyName("movie_image")] public string? Poster { get; set; }
    [JsonPropertyName("releasedate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("duration")] public string? Duration { get; set; }
    [JsonPropertyName("genre")] public string? Genre { get; set; }
    [JsonPropertyName("rating")] public string Rating { get; set; } = "";
    [JsonPropertyName("plot")] public string? Plot { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("director")] public string? Director { get; set; }
    [JsonPropertyName("cast")] public string? Cast { get; set; }
    [JsonPropertyName("youtube_trailer")] public string? Trailer { get; set; }

    /// <summary>
    /// Null when the raw value is absent, not a string or array, or an array with no non-blank
    /// string.
    /// </summary>
    [JsonIgnore] public string? Backdrop => XtreamJson.FirstUrl(BackdropRaw);
    [JsonIgnore] public string Year => XtreamJson.Year(ReleaseDate);
    /// <summary>The plot, else the description; "" when the panel sent neither.</summary>
    [JsonIgnore] public string PlotText => (string.IsNullOrWhiteSpace(Plot) ? Description ?? "" : Plot).Trim();
}

/// <summary>The "movie_data" object of get_vod_info; nothing reads it yet.</summary>
public sealed class VodMovieData
{
}

/// <summary>The "info" object of get_series_info.</summary>
public sealed class SeriesMeta
{
    [JsonPropertyName("backdrop_path")] public System.Text.Json.JsonElement? BackdropRaw { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("plot")] public string? Plot { get; set; }
    /// <summary>
    /// The key here is camel-cased, unlike the lowercase releasedate key that VodInfo reads.
    /// </summary>
    [JsonPropertyName("releaseDate")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("genre")] public string? Genre { get; set; }
    [JsonPropertyName("rating")] public string Rating { get; set; } = "";
    [JsonPropertyName("director")] public string? Director { get; set; }
    [JsonPropertyName("cast")] public string? Cast { get; set; }

    [JsonIgnore] public string? Backdrop => XtreamJson.FirstUrl(BackdropRaw);
    [JsonIgnore] public string Year => XtreamJson.Year(ReleaseDate);
}

internal static class XtreamJson
{
    /// <summary>The first URL of an array of URLs, or the string itself; null for other shapes.</summary>
    public static string? FirstUrl(System.Text.Json.JsonElement? raw) => raw switch
    {
        { ValueKind: System.Text.Json.JsonValueKind.String } s => s.GetString(),
        { ValueKind: System.Text.Json.JsonValueKind.Array } a => a.EnumerateArray()
            .Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
            .Select(x => x.GetString()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)),
        _ => null,
    };

    /// <summary>"2019-04-24" gives "2019"; a blank date gives "".</summary>
    public static string Year(string? date) => (date ?? "").Trim() is { Length: >= 4 } d ? d[..4] : (date ?? "").Trim();
}
