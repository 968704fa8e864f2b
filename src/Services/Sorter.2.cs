/*
 * Orders a sequence by a key string, using caller-supplied accessors for name, number and rating,
 * and returns a new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelviLio.Services;

public static class Sorter
{
    public static List<T> Apply<T>(IEnumerable<T> src, string key,
        Func<T, string> name, Func<T, int> number, Func<T, string> rating) => key switch
    {
        "number" => src.OrderBy(number).ToList(),
        "az" => src.OrderBy(name, StringComparer.OrdinalIgnoreCase).ToList(),
        "za" => src.OrderByDescending(name, StringComparer.OrdinalIgnoreCase).ToList(),
        "rating" when rating != null => src.OrderByDescending(x => ParseRating(rating(x))).ToList(),
        _ => src.ToList(), // added order = as stored
    };

    /// <summary>
    /// A null or unparseable rating counts as 0, so it sorts last here.
    /// </summary>
    private static double ParseRating(string r) => double.TryParse(r, out var v) ? v : 0;
}
