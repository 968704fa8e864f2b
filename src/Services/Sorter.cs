/*
 * Sorts a sequence into a new list according to a key string, using selectors the caller supplies
 * for name, number and rating.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelviLio.Services;

/// <summary>Сортировка списков как в Stremio: number / latest / az / za, а также rating (descending).</summary>
public static class Sorter
{
    /// <summary>
    /// For rating, items rated 10 or more are placed after all lower-rated items, and each group is
    /// sorted in descending order. For example, ratings 7.5, 12 and 9 give 9, 7.5, 12. A null
    /// rating selector or an unknown key keeps the source order.
    /// </summary>
    public static List<T> Apply<T>(IEnumerable<T> src, string key,
                                   Func<T, string> name, Func<T, int> number, Func<T, string>? rating)
        => key switch
        {
            "number"  => src.OrderBy(number).ToList(),
            "latest"  => src.OrderByDescending(number).ToList(),
            "az"      => src.OrderBy(name, StringComparer.OrdinalIgnoreCase).ToList(),
            "za"      => src.OrderByDescending(name, StringComparer.OrdinalIgnoreCase).ToList(),
            "rating"  => rating == null ? src.ToList() : src.Select(x => (x, r: ParseRating(rating(x))))
                             .OrderBy(t => t.r >= 10 ? 1 : 0)
                             .ThenByDescending(t => t.r)
                             .Select(t => t.x).ToList(),
            _         => src.ToList(),
        };

    private static double ParseRating(string r) => Ratings.Of(r);
}
