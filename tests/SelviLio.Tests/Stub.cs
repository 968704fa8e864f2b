/*
 * Runs local HTTP servers on loopback ports for the tests. Stub starts StubServer with the JSON in
 * DataFile, and its constructor points FentelinApi, FavoritesBackup and CrashReporter at that
 * server. A test creates one in a using block before calling the app, and Dispose stops the
 * server. Fault is a bare Kestrel app that answers every request the same way, optionally holding
 * each response until a task completes. Both pick their port with FreePort.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SelviLio.Models;
using SelviLio.Services;
using SelviLio.Stubs;

namespace SelviLio.Tests;

/// <summary>
/// The stand-in server (stubs/Server) on a free port with the tests' own data, the app's hosts
/// pointed at it. Account u1/p1 is active (trial, 3 connections); old/p expired in 2020.
/// </summary>
internal sealed class Stub : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the server is already listening when
    /// the constructor copies its BaseUrl. DataFile is static, so it is written before any instance
    /// exists.
    /// </summary>
    public readonly StubServer Server = StubServer.Start(FreePort(), DataFile);
    public string Url => Server.BaseUrl;
    /// <summary>
    /// Each read builds a new Provider.
    /// </summary>
    public Provider Provider => Xtream("u1", "p1");
    public Provider Xtream(string user, string pass) => new() { Type = "xtream", PortalUrl = Url, Username = user, Password = pass };

    public Stub()
    {
        // These are statics, so they keep pointing here after Dispose until the next Stub replaces
        // them.
        FentelinApi.BaseUrl = FavoritesBackup.BaseUrl = Url;
        CrashReporter.Url = Url + "/api/crash-report";
    }

    public void Dispose() => Server.Dispose();

    /// <summary>A loopback port nothing listens on (until someone takes it).</summary>
    public static int FreePort()
    {
        // Binding to port 0 lets the system choose an unused port. The port is read after Start,
        // and stopping the listener frees it for the caller's own listener.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// The search and settings tests depend on these entries, for example stream 11, series 31 and
    /// the category ids 1, 12 and 20.
    /// </summary>
    private static readonly string DataFile = Write("""
    {
      "accounts": [ { "username": "u1", "password": "p1", "exp_date": 4102444800, "is_trial": 1, "max_connections": 3 },
                    { "username": "old", "password": "p", "exp_date": 1600000000 } ],
      "live_categories": [ { "category_id": "1", "category_name": "News" } ],
      "live_streams": [ { "stream_id": 11, "name": "One", "category_id": "1", "tv_archive": 1 },
                        { "stream_id": 12, "name": "Two", "category_id": "1", "tv_archive": 0 } ],
      "vod_categories": [ { "category_id": "10", "category_name": "Drama" }, { "category_id": "12", "category_name": "Adult 18+" } ],
      "vod_streams": [ { "stream_id": 21, "name": "Alpha", "category_id": "10", "rating": "7.5", "container_extension": "mkv",
                         "info": { "plot": "", "description": "Desc", "releasedate": "2019-04-24", "backdrop_path": ["http://img.test/b.jpg"], "youtube_trailer": "abc" } },
                       { "stream_id": 22, "name": "Beta", "category_id": "12", "rating": "5" } ],
      "series_categories": [ { "category_id": "20", "category_name": "Crime" } ],
      "series": [ { "series_id": 31, "name": "Show", "category_id": "20", "rating": "8", "info": { "releaseDate": "2020-09-01" },
                    "episodes": { "1": [ { "id": "311", "episode_num": 1, "title": "E1" } ],
                                  "2": [ { "id": "321", "episode_num": 1, "title": "F1", "container_extension": "mkv" } ] } } ],
      "epg": [ { "stream_id": 11, "title": "Past Ünï", "description": "Was on", "start": -120, "stop": -60 },
               { "stream_id": 11, "title": "Now", "start": -60, "stop": 60 },
               { "stream_id": 11, "title": "Next", "start": 60, "stop": 120 } ],
      "notifications": [ { "id": 1, "title": "A", "message": "a", "is_read": 0, "created_at": "2025-01-01T00:00:00Z" },
                         { "id": 2, "title": "B", "message": "b", "is_read": "0", "created_at": "2025-02-01T00:00:00Z" },
                         { "id": 3, "title": "C", "message": "c", "is_read": 0, "created_at": "2025-03-01T00:00:00Z" } ],
      "playlist_slots": 2,
      "app_version": { "version": "1.0.53", "download_url": "http://dl.test/SelviLio-Setup-1.0.53.exe" }
    }
    """);

    private static string Write(string json)
    {
        // Root includes the process id, so separate test runs do not share this file.
        var path = Path.Combine(TestData.Root, "stub-data.json");
        File.WriteAllText(path, json);
        return path;
    }
}

/// <summary>A server that answers every request with one status and body (once <c>wait</c> is done), for the error paths.</summary>
internal sealed class Fault : IDisposable
{
    private readonly WebApplication _app;
    public string Url { get; }

    /// <summary>
    /// wait lets a test hold every response open, for instance to exercise a timeout or a
    /// cancellation.
    /// </summary>
    public Fault(int status, string body = "<html>oops</html>", Task? wait = null)
    {
        int port = Stub.FreePort();
        Url = $"http://127.0.0.1:{port}";
        // The slim builder listens on loopback only, and clearing the logging providers keeps
        // server output out of the test log.
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        b.Logging.ClearProviders();
        _app = b.Build();
        // This one terminal handler serves every path.
        _app.Run(async c => { if (wait != null) await wait; c.Response.StatusCode = status; c.Response.ContentType = "text/html"; await c.Response.WriteAsync(body); });
        // Blocking here means the constructor returns only once the server is listening.
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
