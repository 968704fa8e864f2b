using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using static SelviLio.Stubs.StubServer;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in for an IPTV provider's Xtream Codes panel: player_api.php (user_info and the actions
/// the app calls), get.php (an M3U of the live channels) and the stream paths
/// /live|movie|series/user/pass/id.ext and /timeshift/..., all answered from the data file.
/// </summary>
internal sealed class XtreamPanel(StubData data)
{
    public void Map(WebApplication app)
    {
        app.MapGet("/player_api.php", PlayerApi);
        app.MapGet("/get.php", GetPhp);
        foreach (var kind in new[] { "live", "movie", "series" })
            app.MapGet($"/{kind}/{{user}}/{{pass}}/{{file}}",
                (HttpContext c, string user, string pass, string file) => StreamAsync(c, kind, user, pass, file));
        app.MapGet("/timeshift/{user}/{pass}/{minutes}/{start}/{file}", TimeshiftAsync);
    }

    private IResult PlayerApi(HttpRequest req)
    {
        var q = req.Query;
        var acc = data.Account(q["username"], q["password"]);
        // Panels answer a wrong login with auth 0, whatever the action.
        if (acc == null) return Results.Json(new { user_info = new { auth = 0 } });
        string action = q["action"].ToString();
        if (action == "") return Results.Json(new { user_info = UserInfo(acc), server_info = ServerInfo(req) });
        // A line that isn't active gets its account info only.
        if (acc.CurrentStatus != "Active") return Results.Json(new JsonArray());
        return action switch
        {
            "get_live_categories" => Results.Json(data.List("live_categories")),
            "get_vod_categories" => Results.Json(data.List("vod_categories")),
            "get_series_categories" => Results.Json(data.List("series_categories")),
            "get_live_streams" => Results.Json(Streams("live_streams", "live", q["category_id"])),
            "get_vod_streams" => Results.Json(Streams("vod_streams", "movie", q["category_id"])),
            "get_series" => Results.Json(Streams("series", null, q["category_id"])),
            "get_vod_info" => VodInfo(q["vod_id"].ToString()),
            "get_series_info" => SeriesInfo(q["series_id"].ToString()),
            "get_short_epg" => Epg(q["stream_id"].ToString(), int.TryParse(q["limit"], out var n) ? n : 4),
            "get_simple_data_table" => Epg(q["stream_id"].ToString(), null),
            _ => Error(400, $"Unknown action '{action}'."),
        };
    }

    private static object UserInfo(XtreamAccount a) => new
    {
        username = a.Username,
        password = a.Password,
        auth = 1,
        status = a.CurrentStatus,
        // Panels send numbers as strings; an account without expiry has exp_date null.
        exp_date = a.ExpDate is > 0 ? a.ExpDate.Value.ToString() : null,
        is_trial = a.IsTrial.ToString(),
        active_cons = Volatile.Read(ref a.Open).ToString(),
        max_connections = a.MaxConnections.ToString(),
        allowed_output_formats = new[] { "ts" },
    };

    private static object ServerInfo(HttpRequest req) => new
    {
        url = req.Host.Host,
        port = req.Host.Port?.ToString(),
        server_protocol = req.Scheme,
        timezone = "UTC",
        timestamp_now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };

    /// <summary>A list as panels send it: numbered, optionally one category, without the
    /// detail fields (info, episodes, file) the data file keeps on each item.</summary>
    private JsonArray Streams(string key, string? streamType, string? categoryId)
    {
        var list = new JsonArray();
        int num = 0;
        foreach (var o in data.Objects(key))
        {
            num++;
            if (!string.IsNullOrEmpty(categoryId) && Str(o, "category_id") != categoryId) continue;
            var item = new JsonObject { ["num"] = num };
            foreach (var (k, v) in o)
                if (k is not ("info" or "episodes" or "file")) item[k] = v?.DeepClone();
            if (streamType != null) item["stream_type"] = streamType;
            list.Add(item);
        }
        return list;
    }

    private IResult VodInfo(string id)
    {
        var o = data.Find("vod_streams", "stream_id", id);
        // Panels answer an unknown id with an empty array.
        if (o == null) return Results.Json(new JsonArray());
        var info = o["info"]?.DeepClone() as JsonObject ?? new JsonObject();
        info["name"] ??= Str(o, "name");
        info["movie_image"] ??= Str(o, "stream_icon");
        info["rating"] ??= Str(o, "rating");
        var movie = new JsonObject();
        foreach (var k in new[] { "stream_id", "name", "category_id", "container_extension" }) movie[k] = o[k]?.DeepClone();
        return Results.Json(new JsonObject { ["info"] = info, ["movie_data"] = movie });
    }

    private IResult SeriesInfo(string id)
    {
        var o = data.Find("series", "series_id", id);
        if (o == null) return Results.Json(new JsonArray());
        var info = o["info"]?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var k in new[] { "name", "cover", "plot", "rating", "category_id" }) info[k] ??= o[k]?.DeepClone();
        var episodes = new JsonObject();
        var seasons = new JsonArray();
        foreach (var (season, eps) in o["episodes"] as JsonObject ?? [])
        {
            var list = new JsonArray();
            foreach (var e in (eps as JsonArray ?? []).OfType<JsonObject>())
            {
                var ep = (JsonObject)e.DeepClone();
                ep.Remove("file");
                ep["season"] = int.TryParse(season, out var s) ? s : 0;
                list.Add(ep);
            }
            seasons.Add(new JsonObject { ["season_number"] = season, ["name"] = $"Season {season}", ["episode_count"] = list.Count });
            episodes[season] = list;
        }
        return Results.Json(new JsonObject { ["seasons"] = seasons, ["info"] = info, ["episodes"] = episodes });
    }

    /// <summary>A channel's guide, titles and descriptions in base64 as panels send them. With a
    /// limit (get_short_epg) only what is on now and next; without (get_simple_data_table) the
    /// whole schedule, finished programmes of an archived channel marked has_archive.</summary>
    private IResult Epg(string streamId, int? limit)
    {
        var channel = data.Find("live_streams", "stream_id", streamId);
        bool archive = channel != null && Str(channel, "tv_archive") == "1";
        var now = DateTimeOffset.UtcNow;
        var rows = data.Objects("epg").Where(e => Str(e, "stream_id") == streamId)
            .Select(e => (e, start: data.Epoch.AddMinutes(Num(e["start"])), stop: data.Epoch.AddMinutes(Num(e["stop"]))))
            .OrderBy(x => x.start).AsEnumerable();
        if (limit is int n) rows = rows.Where(x => x.stop > now).Take(n);
        var listings = new JsonArray();
        foreach (var (e, start, stop) in rows)
            listings.Add(new JsonObject
            {
                ["id"] = $"{streamId}{start.ToUnixTimeSeconds()}",
                ["epg_id"] = streamId,
                ["title"] = B64(Str(e, "title")),
                ["description"] = B64(Str(e, "description")),
                ["start"] = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["end"] = stop.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["start_timestamp"] = start.ToUnixTimeSeconds().ToString(),
                ["stop_timestamp"] = stop.ToUnixTimeSeconds().ToString(),
                ["now_playing"] = start <= now && now < stop ? 1 : 0,
                ["has_archive"] = archive && stop <= now ? 1 : 0,
            });
        return Results.Json(new JsonObject { ["epg_listings"] = listings });
    }

    private IResult GetPhp(HttpRequest req)
    {
        string? user = req.Query["username"], pass = req.Query["password"];
        var acc = data.Account(user, pass);
        if (acc == null) return Results.StatusCode(401);
        if (acc.CurrentStatus != "Active") return Results.StatusCode(403);
        var sb = new StringBuilder("#EXTM3U\n");
        foreach (var ch in data.Objects("live_streams"))
        {
            string name = Str(ch, "name") ?? "", id = Str(ch, "stream_id") ?? "";
            var group = Str(data.Find("live_categories", "category_id", Str(ch, "category_id") ?? ""), "category_name");
            sb.Append($"#EXTINF:-1 tvg-id=\"{Str(ch, "epg_channel_id")}\" tvg-name=\"{name}\" tvg-logo=\"{Str(ch, "stream_icon")}\" group-title=\"{group}\",{name}\n");
            sb.Append($"{req.Scheme}://{req.Host}/live/{user}/{pass}/{id}.ts\n");
        }
        return Results.Text(sb.ToString(), "audio/x-mpegurl");
    }

    private async Task StreamAsync(HttpContext c, string kind, string user, string pass, string file)
    {
        if (Line(c, user, pass) is not { } acc) return;
        var id = Path.GetFileNameWithoutExtension(file);
        var item = kind switch
        {
            "live" => data.Find("live_streams", "stream_id", id),
            "movie" => data.Find("vod_streams", "stream_id", id),
            _ => data.Objects("series").SelectMany(s => (s["episodes"] as JsonObject ?? []).Select(kv => kv.Value))
                .OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>()).FirstOrDefault(e => Str(e, "id") == id),
        };
        if (item == null) { c.Response.StatusCode = 404; return; }
        // Live is a broadcast; movies and episodes are files a player seeks in with Range.
        await ServeAsync(c, acc, Str(item, "file"), id, kind == "live" ? 512 : 2048, ranges: kind != "live");
    }

    /// <summary>Catch-up: a finished stretch of an archived channel, no older than its
    /// tv_archive_duration (days). The start is the client's local time, as the path carries it.</summary>
    private async Task TimeshiftAsync(HttpContext c, string user, string pass, string minutes, string start, string file)
    {
        if (Line(c, user, pass) is not { } acc) return;
        var id = Path.GetFileNameWithoutExtension(file);
        var ch = data.Find("live_streams", "stream_id", id);
        var now = DateTimeOffset.Now;
        if (ch == null || Str(ch, "tv_archive") != "1" || !int.TryParse(minutes, out var m) || m < 1
            || !DateTime.TryParseExact(start, "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var from)
            || new DateTimeOffset(from).AddMinutes(m) > now
            || new DateTimeOffset(from) < now.AddDays(-(ch["tv_archive_duration"] is null ? 7 : Num(ch["tv_archive_duration"]))))
        {
            c.Response.StatusCode = 404;
            return;
        }
        await ServeAsync(c, acc, null, id, Math.Min(m, 240) * 16, ranges: true);
    }

    /// <summary>The account a stream path names, or null after answering 401 (wrong login) or
    /// 403 (line expired or disabled).</summary>
    private XtreamAccount? Line(HttpContext c, string user, string pass)
    {
        var acc = data.Account(user, pass);
        if (acc == null) c.Response.StatusCode = 401;
        else if (acc.CurrentStatus != "Active") { c.Response.StatusCode = 403; return null; }
        return acc;
    }

    /// <summary>The item's file (relative to the data file) or generated TS packets, counted in
    /// the account's active connections while it is sent.</summary>
    private async Task ServeAsync(HttpContext c, XtreamAccount acc, string? file, string id, int packets, bool ranges)
    {
        IResult result;
        if (file != null)
        {
            var path = Path.Combine(Path.GetDirectoryName(data.File)!, file);
            if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var type)) type = "application/octet-stream";
            result = Results.File(path, type, enableRangeProcessing: ranges);
        }
        else result = Results.Bytes(Ts(long.TryParse(id, out var n) ? n : id.Length, packets), "video/mp2t", enableRangeProcessing: ranges);
        Interlocked.Increment(ref acc.Open);
        try { await result.ExecuteAsync(c); }
        finally { Interlocked.Decrement(ref acc.Open); }
    }

    /// <summary>MPEG-TS packets: 188 bytes each, sync byte 0x47, a PID and continuity counter
    /// from the stream id, and a payload that differs per stream and per packet.</summary>
    internal static byte[] Ts(long id, int packets)
    {
        var b = new byte[packets * 188];
        int pid = 0x100 + (int)(id % 0x1E00);
        for (int i = 0; i < packets; i++)
        {
            int o = i * 188;
            b[o] = 0x47;
            b[o + 1] = (byte)(pid >> 8);
            b[o + 2] = (byte)pid;
            b[o + 3] = (byte)(0x10 | (i & 0x0F));
            for (int j = 4; j < 188; j++) b[o + j] = (byte)(id + i + j);
        }
        return b;
    }

    private static string B64(string? s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

    private static double Num(JsonNode? n) =>
        n is JsonValue v && (v.TryGetValue<double>(out var d) || double.TryParse(v.ToString(), CultureInfo.InvariantCulture, out d)) ? d : 0;
}
