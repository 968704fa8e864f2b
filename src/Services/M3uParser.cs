namespace SelviLio.Services;

/// <summary>
/// M3U playlist entries carry no stream id, so an entry is known by an id derived from its URL.
/// </summary>
public static class M3uParser
{
    /// <summary>
    /// Stable, non-negative id of an M3U entry: FNV-1a (32-bit) over the URL's UTF-16 chars, the
    /// same on every launch (string.GetHashCode is randomized per process).
    /// </summary>
    public static int IdOf(string url)
    {
        uint h = 2166136261;
        foreach (char c in url) { h ^= c; h *= 16777619; }
        return (int)(h & 0x7FFFFFFF);
    }
}
