using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelviLio.Services;

// Catalogue feeds send release times either as Unix seconds or as ISO date/datetime strings.
// This converter accepts numbers, numeric strings and date strings, and always yields Unix
// seconds, so the value fits the declared long? whichever shape upstream sends.
public sealed class FlexibleUnixSecondsConverter : JsonConverter<long?> {
  /// <summary>
  /// Catalogue values may arrive as a number, a numeric string or a date string; every usable form
  /// comes back as Unix seconds.
  /// </summary>
  public override long? Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) {
    switch (reader.TokenType) {
      case JsonTokenType.Null: return null;
      case JsonTokenType.Number:
        // Numbers with a fraction fail TryGetInt64, so they are read as double and truncated
        // toward zero: 1700000000.9 gives 1700000000.
        return reader.TryGetInt64(out var n) ? n : (long)reader.GetDouble();
      case JsonTokenType.String:
        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Plain integer strings are taken as seconds already and never go through date parsing.
        if (long.TryParse(s, out var digits)) return digits;
        // AssumeUniversal treats a date without an offset as UTC, so "2020-01-01" gives
        // 1577836800.
        return DateTimeOffset.TryParse(
            s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToUnixTimeSeconds() : null;
      default:
        // An array or object is stepped over whole, so the reader ends on its last token.
        reader.Skip();
        return null;
    }
  }
  public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions o) {
    if (value is { } v) writer.WriteNumberValue(v);
    else writer.WriteNullValue();
  }
}
