using System.Net;
using System.Text.Json.Nodes;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in for every outside server SelviLio talks to, in one process bound to 127.0.0.1: an IPTV
/// provider's Xtream Codes panel (<see cref="XtreamPanel"/>), the account backend
/// (<see cref="AccountBackend"/>), the favourites-backup backend (<see cref="FavoritesBackend"/>)
/// and the crash-report endpoint (<see cref="CrashEndpoint"/>). Their paths don't overlap, so one
/// base URL serves as every host.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly WebApplication _app;
    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public StubData Data { get; }
    public AccountBackend Accounts { get; }
    public FavoritesBackend Favorites { get; }
    public CrashEndpoint Crashes { get; }

    private StubServer(int port, StubData data)
    {
        Port = port;
        Data = data;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        _app = builder.Build();
        new XtreamPanel(data).Map(_app);
        Accounts = new AccountBackend(data);
        Accounts.Map(_app);
        Favorites = new FavoritesBackend(Accounts);
        Favorites.Map(_app);
        Crashes = new CrashEndpoint();
        Crashes.Map(_app);
    }

    /// <summary>Starts the stand-ins on 127.0.0.1:<paramref name="port"/>, serving the data file
    /// (data.json beside the program when none is given).</summary>
    public static StubServer Start(int port, string? dataFile = null)
    {
        var server = new StubServer(port, StubData.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        server._app.StartAsync().GetAwaiter().GetResult();
        return server;
    }

    public void WaitForShutdown() => _app.WaitForShutdown();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    /// <summary>A JSON error answer, as the backends send them: {"error": "..."}.</summary>
    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    internal static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : o?[key]?.ToJsonString();

    internal static bool IsHttpUrl(string? s) =>
        Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
}
