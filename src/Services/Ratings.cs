namespace SelviLio.Services;

using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;

// Pure helpers behind the IMDb-rating surfacing. Kept dependency-free
// of WinUI/UI so the parsing + top-20 logic is self-testable.
public static class Ratings
{
    // Parse a rating string ("7.8") to a comparable 0–10 double; 0 when absent.
    public static double Of(string r)
        => double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
           && v > 0 && v <= 10 ? v : 0;

    // One-decimal "7.8" form for the badge; "" when unrated.
    public static string Number(string r)
        => Of(r) is > 0 and var x ? x.ToString("0.0", CultureInfo.InvariantCulture) : "";

    // "★ 7.8" badge string ("" when unrated).
    public static string Badge(string r) => Number(r) is { Length: > 0 } n ? "★ " + n : "";

    // min-rating gate: unrated titles/channels pass when no min is set (min==0).
    public static bool Passes(string r, int min) => min <= 0 || Of(r) >= min;

    // The "Top picks" pool order: rating >= 7 only, perfect 10s last, then
    // rating desc, then the caller's newest-added order (desc).
    public static System.Collections.Generic.List<T> Top<T>(
        System.Collections.Generic.IEnumerable<T> src, System.Func<T, string> rating,
        System.Func<T, int> newest, int take = 20)
        => src.Select(x => (x, r: Of(rating(x))))
              .Where(t => t.r >= 7)
              .OrderBy(t => t.r >= 10 ? 1 : 0).ThenByDescending(t => t.r).ThenByDescending(t => newest(t.x))
              .Take(take).Select(t => t.x).ToList();

    /// <summary>
    /// Reports failures as text and never throws, so a failing check cannot stop the caller.
    /// </summary>
    internal static string SelfTest()
    {
        // Top pool: >=7 only (d unrated, e 6.9, g >10 and h "7,5" are excluded), ties by newest.
        var pool = Top(new[] { ("a", "7.8", 1), ("b", "10", 9), ("c", "8.1", 2), ("d", "", 3), ("e", "6.9", 4), ("f", "8.1", 5), ("g", "11", 6), ("h", "7,5", 7) },
                       i => i.Item2, i => i.Item3, 20).Select(i => i.Item1).ToArray();
        // Each check is one boolean over several cases, so a FAIL names the group, not which case
        // broke.
        var checks = new (string name, bool ok)[] {
            ("parse", Of("7.8") == 7.8 && Of("") == 0 && Of("abc") == 0 && Of("11") == 0 && Of("0") == 0),
            ("badge", Badge("7.84") == "★ 7.8" && Badge(null) == "" && Badge("10") == "★ 10.0"),
            ("passes", Passes("7.0", 7) && !Passes("6.9", 7) && Passes(null, 0) && !Passes(null, 8)),
            ("topOrder", string.Join("", pool) == "fcab"), // f(8.1,newer) c(8.1,older) a(7.8) b(10 last)
            ("storeFlag", AppInfo.Distribution == (AppInfo.IsStore ? "store" : "site")),
        };
        // One "PASS name" or "FAIL name" line per check, then a final distribution line, so the
        // report can be read as it is.
        return string.Join("\n", checks.Select(c => (c.ok ? "PASS" : "FAIL") + " " + c.name)) + "\ndistribution=" + AppInfo.Distribution;
    }
}

// Retrying clipboard copy. A DataPackage clipboard request can collide with
// another consumer and throw COMException 0x800401D0 (CLIPBRD_E_CANT_OPEN);
// a later attempt normally succeeds, so try up to three times, short and quietly.
public static class SafeClipboard
{
    // Returns true if the text was placed on the clipboard.
    public static bool TrySetText(string text)
    {
        // The package is built once and the same instance is offered on every attempt, so a retry
        // never re-reads the text.
        var pkg = new DataPackage();
        pkg.SetText(text);
        // Worst case blocks the calling thread about 150 ms: three 50 ms sleeps, including one
        // after the last failed attempt.
        for (int i = 0; i < 3; i++)
        {
            // Only COMException is retried; any other exception escapes to the caller on the first
            // attempt.
            try { Clipboard.SetContent(pkg); return true; }
            catch (COMException) { Thread.Sleep(50); } // CLIPBRD_E_CANT_OPEN — another client had it open
        }
        // Reached only after all three attempts threw; the caller decides whether to tell the
        // user.
        return false;
    }
}
