namespace SelviLio.Services;

/// <summary>
/// A provider's stable, NON-SECRET identity — a short hash of portalUrl|username. It names the
/// per-provider UI state (channel tags, watch history) without putting the portal url or username
/// in a key.
/// </summary>
public static class ProviderKey
{
    /// <summary>
    /// Deterministic FNV-1a (64-bit) — NOT string.GetHashCode(), which is randomized per process and
    /// would orphan every key on each launch. Algorithm per the published FNV reference:
    /// https://datatracker.ietf.org/doc/html/draft-eastlake-fnv-12#section-6. Collision just merges
    /// two providers' local UI state; never secret-bearing.
    /// </summary>
    public static string Of(string portal, string user)
    {
        // The "|" separator keeps ("ab","c") and ("a","bc") from hashing the same string.
        var s = portal + "|" + user;
        ulong h = 14695981039346656037UL;
        // Hashes each UTF-16 char rather than UTF-8 bytes, so keys aren't interchangeable with
        // byte-based FNV-1a implementations.
        foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
        // Lower-case hex without padding, so keys vary in length up to 16 digits.
        return h.ToString("x");
    }

    public static string For(SelviLio.Models.Provider p) => Of(p.PortalUrl, p.Username);
}
