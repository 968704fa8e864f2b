using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;

namespace SelviLio.Models;

public sealed class PlaylistsResponse
{
    [JsonPropertyName("slotsUsed")] public int SlotsUsed { get; set; }
    [JsonPropertyName("slotsMax")] public int SlotsMax { get; set; }
    [JsonPropertyName("playlists")] public List<PlaylistSlot> Playlists { get; set; } = new();
}

public sealed class PlaylistSlot
{
    [JsonPropertyName("id")] public long Id { get; set; }
    /// <summary>
    /// The setter turns a JSON null into "", so Name is never null for bindings.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get => _name; set => _name = value ?? ""; }
    /// <summary>
    /// Used as is when the response omits "type".
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "xtream";
    [JsonPropertyName("isActive")] public bool IsActive { get; set; }
    [JsonPropertyName("resellerDisplayName")] public string? ResellerDisplayName { get; set; }
    /// <summary>
    /// Derived for XAML binding. JsonIgnore keeps it out of serialized output.
    /// </summary>
    [JsonIgnore] public Visibility ActiveVis => IsActive ? Visibility.Visible : Visibility.Collapsed;
    private string _name = "";
}
