using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelviLio.Services;

/// <summary>
/// Forgiving search over names. Matching is deliberately loose:
/// - It ignores spacing, punctuation, accents and casing.
/// - It matches words that merely start with what was typed.
/// - It tolerates a misspelled word.
/// - It accepts a query with a word missing.
/// Leading provider or country tags such as "UK:" or "IN - " are dropped.
/// So are quality words such as "4k" and "fhd".
///
/// Candidate names are normalized once in Prepare. Search only normalizes the query.
/// </summary>
public static class FuzzySearch
{
    /// <summary>Tagging that precedes a title: a country or provider code, followed by " - ".</summary>
    private static readonly Regex PrefixDash = new(@"^\s*[a-z0-9]{2,3}(?:-[a-z0-9]{2,3})?\s+-\s+",
                                                   RegexOptions.Compiled);

    /// <summary>Country or provider tagging set off by a pipe or colon.</summary>
    private static readonly Regex PrefixPipe = new(@"^\s*\|?\s*[a-z0-9]{2,3}(?:-[a-z0-9]{2,3})?\s*[|:]\s*",
                                                   RegexOptions.Compiled);

    // Quality and stream labels that carry no title information.
    private static readonly HashSet<string> QualityWords = new(StringComparer.Ordinal)
    {
        "4k", "8k", "uhd", "fhd", "hd", "sd", "raw", "hevc", "h265", "multi", "vip",
    };

    // Case-insensitive twins of the prefix patterns, used to display a stored name tag-free.
    private static readonly Regex PrefixDashCase = new(PrefixDash.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The shared patterns only accept lowercase letters, so display names with capital tags need
    /// IgnoreCase.
    /// </summary>
    private static readonly Regex PrefixPipeCase = new(PrefixPipe.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public sealed class Entry<T>
    {
        public T Item { get; }
        public string Norm { get; }
        public string[] Words { get; }
        public string Compact { get; }

        public Entry(T item, string name)
        {
            Item = item;
            Norm = Normalize(name);
            Words = Norm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Compact = Norm.Replace(" ", "");
        }
    }

    public static List<Entry<T>> Prepare<T>(IEnumerable<T> items, Func<T, string> name) =>
        items.Select(i => new Entry<T>(i, name(i))).ToList();

    /// <summary>Best matches first, shorter names first among equal scores. Empty query/no match → empty.</summary>
    public static List<T> Search<T>(IReadOnlyList<Entry<T>> entries, string query, int limit)
    {
        var q = Normalize(query);
        var qWords = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A query that normalizes to nothing, such as only punctuation or quality words, returns
        // no results.
        if (qWords.Length == 0) return [];
        var qCompact = q.Replace(" ", "");

        var scored = new List<(int Score, Entry<T> E)>();
        foreach (var e in entries)
        {
            var s = Score(e, q, qWords, qCompact);
            if (s > 0) scored.Add((s, e));
        }
        // Ties go to the shorter normalized name, so a bare title beats longer ones that contain
        // it.
        return scored.OrderByDescending(x => x.Score)
                     .ThenBy(x => x.E.Norm.Length)
                     .Take(limit)
                     .Select(x => x.E.Item)
                     .ToList();
    }

    internal static int Score<T>(Entry<T> e, string q, string[] qWords, string qCompact)
    {
        // A name made only of quality words normalizes to empty and never matches.
        if (e.Norm.Length == 0) return 0;
        if (e.Norm == q) return 1000;
        if (e.Norm.StartsWith(q, StringComparison.Ordinal)) return 900;
        if (e.Norm.Contains(q, StringComparison.Ordinal)) return 800;
        // Matches across removed spaces, so "spiderman" finds "spider man". Under four letters
        // such a joined substring would hit too many names.
        if (qCompact.Length >= 4 && e.Compact.Contains(qCompact, StringComparison.Ordinal)) return 700;

        int exact = 0, pref = 0, fuzz = 0;
        foreach (var w in qWords)
        {
            if (e.Words.Contains(w)) exact++;
            else if (e.Words.Any(x => x.StartsWith(w, StringComparison.Ordinal)) ||
                     (w.Length >= 3 && e.Norm.Contains(w, StringComparison.Ordinal))) pref++;
            else if (w.Length >= 4 && e.Words.Any(x => Close(x, w))) fuzz++;
        }
        var matched = exact + pref + fuzz;
        if (matched == 0) return 0;

        var all = matched == qWords.Length;
        // A multi-word query may skip words only if strictly more than half still match. A
        // one-word query may skip none. Three words need 2 (2*2 = 4 is not below 4). Two words
        // need both.
        if (!all && (qWords.Length == 1 || matched * 2 < qWords.Length + 1)) return 0;

        // All-words matches start at 400 and partial ones at 100. Each missing word costs 30.
        // "aven end" against the Avengers title is two prefix hits: 400 + 2*25 = 450.
        return (all ? 400 : 100) + exact * 40 + pref * 25 + fuzz * 10
               - (qWords.Length - matched) * 30;
    }

    /// <summary>One edit of slack, two once the word is seven letters and over.</summary>
    private static bool Close(string word, string q)
    {
        // The first letter must agree. q is never empty here because query words come from a split
        // that drops empty entries.
        if (word.Length == 0 || word[0] != q[0]) return false;
        // Words of seven letters or more get two edits. Shorter words get one.
        var cap = q.Length >= 7 ? 2 : 1;
        // The length difference is a lower bound on the edit distance, so this skips the table
        // when it can't pass.
        if (Math.Abs(word.Length - q.Length) > cap) return false;
        return Levenshtein(word, q, cap) <= cap;
    }

    private static int Levenshtein(string a, string b, int cap)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                if (cur[j] < rowMin) rowMin = cur[j];
            }
            // Row minima never decrease from one row to the next, so once every cell exceeds the
            // cap the final distance must too.
            if (rowMin > cap) return cap + 1; // can no longer get back under the cap
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>Lowercased, accents and punctuation gone, whitespace collapsed; leading provider tags and quality words dropped.</summary>
    public static string Normalize(string? s)
    {
        var t = (s ?? "").ToLowerInvariant();
        // Pure ASCII needs no decomposition, so FormD and mark stripping run only when some
        // character is above 127.
        if (t.Any(c => c > 127))
        {
            // FormD splits "é" into "e" plus a combining mark, and the mark is then dropped.
            var d = t.Normalize(NormalizationForm.FormD);
            var bare = new StringBuilder(d.Length);
            foreach (var c in d)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) bare.Append(c);
            t = bare.ToString();
        }

        // Strip leading provider tagging only when a real separator (" - ", a pipe or a colon)
        // shows up near the start of the name.
        if (t.Length > 3 && (InHead(t.IndexOf(" - ", StringComparison.Ordinal)) ||
                             InHead(t.IndexOf(':')) || InHead(t.IndexOf('|'))))
        {
            // Two passes peel up to two stacked tags. Each pass removes a dash-form tag first and
            // then a pipe or colon tag.
            for (int pass = 0; pass < 2; pass++)
                t = PrefixPipe.Replace(PrefixDash.Replace(t, ""), "");
        }

        var outp = new StringBuilder(t.Length);
        var word = new StringBuilder();
        void Flush()
        {
            if (word.Length == 0) return;
            var w = word.ToString();
            // Quality words are left out entirely, and kept words are joined by single spaces.
            if (!QualityWords.Contains(w))
            {
                if (outp.Length > 0) outp.Append(' ');
                outp.Append(w);
            }
            word.Clear();
        }
        foreach (var c in t)
        {
            // Every character that is not a letter or digit ends a word, so "spider-man" becomes
            // "spider man".
            if (char.IsLetterOrDigit(c)) word.Append(c);
            else Flush();
        }
        Flush();
        return outp.ToString();
    }

    private static bool InHead(int i) => i >= 0 && i <= 8;

    /// <summary>Display name with provider tagging removed, keeping punctuation and case ("Spider-Man:").</summary>
    public static string StripTags(string s)
    {
        var t = s;
        for (int i = 0; i < 2; i++) t = PrefixPipeCase.Replace(PrefixDashCase.Replace(t, ""), "");
        t = t.Trim();
        // If stripping leaves nothing, the original name is returned trimmed instead.
        return t.Length > 0 ? t : s.Trim();
    }

    /// <summary>Quick self-check handy from a debugger; one "PASS/FAIL name" line per case.</summary>
    public static string SelfTest()
    {
        var items = new[]
        {
            "IN - Avengers: Endgame (2019)",
            "UK: SKY SPORTS NEWS HD",
            "|UK| SKY SPORTS GOLF FHD",
            "Spider-Man: No Way Home",
            "4K-IN - Batchmates (2026) (US)",
            "IN-PI - The Last Treatment (2026)",
            "Pokémon Detective Pikachu",
            "Breaking Bad",
            "Bad Boys for Life",
        };
        var e = Prepare(items, x => x);
        // Each check takes only the top hit out of at most three results.
        string? first(string q) => Search(e, q, 3).FirstOrDefault();
        var cases = new (string N, bool Ok)[]
        {
            ("anyWordOrder",       first("endgame avengers") == items[0]),
            ("wordPrefixes",       first("aven end") == items[0]),
            ("typo",               first("avengrs") == items[0]),
            ("runTogether",        first("spiderman") == items[3]),
            ("accents",            first("pokemon") == items[6]),
            // a bare provider tag must not match the tagged title
            ("providerTagNotTitle", Search(e, "in", 10).All(s => !s.StartsWith("IN - Avengers"))),
            ("phraseBeatsWords",   first("breaking bad") == items[7]),
            ("channelWords",       first("sky news") == items[1]),
            ("noFalseHit",         Search(e, "zzzz", 5).Count == 0),
            ("normSpiderMan",      Normalize("Spider-Man: No Way Home") == "spider man no way home"),
            ("stripTags",          StripTags("4K-IN - Batchmates (2026) (US)") == "Batchmates (2026) (US)" &&
                                   StripTags("|UK| SKY SPORTS GOLF FHD") == "SKY SPORTS GOLF FHD" &&
                                   StripTags("Spider-Man: No Way Home") == "Spider-Man: No Way Home" &&
                                   StripTags("Breaking Bad") == "Breaking Bad"),
            ("normPrefixes",       Normalize("4K-IN - Batchmates (2026) (US)") == "batchmates 2026 us" &&
                                   Normalize("|UK| SKY SPORTS GOLF FHD") == "sky sports golf" &&
                                   Normalize("IN-PI - The Last Treatment (2026)") == "the last treatment 2026"),
        };
        return string.Join("\n", cases.Select(c => (c.Ok ? "PASS " : "FAIL ") + c.N));
    }
}
