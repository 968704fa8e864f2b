using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in data: what the stand-ins serve, read from a JSON file (see data.json): the Xtream
/// accounts and catalogue, the guide, the notifications and the published app version.
/// </summary>
public sealed class StubData
{
    public required string File { get; init; }
    public required JsonObject Root { get; init; }
    public required List<XtreamAccount> Accounts { get; init; }
    /// <summary>Guide times in the file are minutes from this moment (the server's start, whole minutes).</summary>
    public DateTimeOffset Epoch { get; } = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60);

    public static StubData Load(string file)
    {
        var root = JsonNode.Parse(System.IO.File.ReadAllText(file))!.AsObject();
        return new StubData
        {
            File = Path.GetFullPath(file),
            Root = root,
            Accounts = root["accounts"]?.Deserialize<List<XtreamAccount>>() ?? [],
        };
    }

    public JsonArray List(string key) => Root[key] as JsonArray ?? [];

    public IEnumerable<JsonObject> Objects(string key) => List(key).OfType<JsonObject>();

    /// <summary>The item of a list whose id field holds <paramref name="id"/>.</summary>
    public JsonObject? Find(string key, string idField, string id) =>
        Objects(key).FirstOrDefault(o => StubServer.Str(o, idField) == id);

    /// <summary>The account with this username and password, or null.</summary>
    public XtreamAccount? Account(string? user, string? pass) =>
        Accounts.FirstOrDefault(a => a.Username == user && a.Password == pass);
}

public sealed class XtreamAccount
{
    [JsonPropertyName("username")] public string Username { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    /// <summary>Unix seconds; null or 0 for an account that never expires.</summary>
    [JsonPropertyName("exp_date")] public long? ExpDate { get; set; }
    [JsonPropertyName("is_trial")] public int IsTrial { get; set; }
    [JsonPropertyName("max_connections")] public int MaxConnections { get; set; } = 1;
    /// <summary>"Active", or a panel's "Disabled" / "Banned"; expiry is worked out from ExpDate.</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "Active";
    /// <summary>Streams being served to this account right now.</summary>
    internal int Open;

    public string CurrentStatus =>
        Status != "Active" ? Status
        : ExpDate is > 0 && ExpDate < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "Expired"
        : "Active";
}
