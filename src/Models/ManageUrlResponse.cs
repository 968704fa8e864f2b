/*
 * Holds the single "url" value read from a JSON response.
 */
using System.Text.Json.Serialization;

namespace SelviLio.Models;

public sealed class ManageUrlResponse
{
    [JsonPropertyName("url")]       public string Url { get; set; }
}
