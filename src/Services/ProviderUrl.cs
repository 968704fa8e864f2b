using System.Text.RegularExpressions;

namespace SelviLio.Services;

/// <summary>
/// URL hygiene for IPTV providers.
/// </summary>
public static class ProviderUrl
{
    /// <summary>
    /// Rewrites an https:// URL to http:// when its port is 80 or 8080 — plain-HTTP IPTV ports
    /// that don't speak TLS.
    /// </summary>
    public static string NormalizeApiScheme(string? url)
    {
        if (string.IsNullOrEmpty(url)) return url ?? "";
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
        try
        {
            var u = new Uri(url);
            // An explicit :443 or no port stays https; only explicit 80 or 8080 switch schemes.
            var explicitPort = u.IsDefaultPort ? 443 : u.Port;
            if (explicitPort is 80 or 8080)
                return "http://" + url["https://".Length..];
        }
        catch { /* leave it */ }
        return url;
    }

    /// <summary>
    /// Re-points a saved stream URL (path <c>/&lt;live|movie|series&gt;/&lt;user&gt;/&lt;pass&gt;/&lt;stream_id&gt;</c>)
    /// at the CURRENT provider while keeping its kind and stream id. Unrecognised shapes only get
    /// their scheme normalized.
    /// </summary>
    public static string? RebindToProvider(string? savedUrl, SelviLio.Models.Provider? p)
    {
        if (string.IsNullOrEmpty(savedUrl)) return savedUrl;
        var m = XtreamStream.Match(savedUrl.Trim());
        // All three credentials are required, since the rebuilt path embeds username and password.
        if (!m.Success || p == null
            || string.IsNullOrEmpty(p.PortalUrl) || string.IsNullOrEmpty(p.Username) || string.IsNullOrEmpty(p.Password))
            return NormalizeApiScheme(savedUrl);
        var portal = NormalizeApiScheme(p.PortalUrl).TrimEnd('/');
        // Kind is lower-cased so "LIVE" and "live" rebuild the same path; the stream id keeps its
        // case.
        var kind = m.Groups[1].Value.ToLowerInvariant();
        return $"{portal}/{kind}/{p.Username}/{p.Password}/{m.Groups[2].Value}";
    }

    /// <summary>
    /// A title's identity whatever host or credentials it was opened with: "movie:77" for
    /// <c>http://h/movie/u/p/77.mkv</c>. The extension is left out, so .ts and .m3u8 of one channel
    /// agree. Null for any other shape.
    /// </summary>
    public static string? StreamIdentity(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var m = XtreamStream.Match(url.Trim());
        if (!m.Success) return null;
        var id = m.Groups[2].Value;
        var dot = id.IndexOf('.');
        return m.Groups[1].Value.ToLowerInvariant() + ":" + (dot > 0 ? id[..dot] : id);
    }

    // The media paths the app plays: live, movie and series.
    private static readonly Regex XtreamStream =
        new(@"^https?://[^/]+/(live|movie|series)/[^/]+/[^/]+/([^/?]+)$", RegexOptions.IgnoreCase);
}
