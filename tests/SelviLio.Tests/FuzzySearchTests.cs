/*
 * Checks FuzzySearch on a few provider-style titles. Prepare builds the searchable entries once
 * from a list and a name selector, and Search ranks them for a query and returns at most a given
 * count. The cases cover tolerant matches (word order, prefixes, one typo, joined words, accents),
 * queries that must find nothing, and what Normalize and StripTags remove.
 */
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class FuzzySearchTests
{
    static readonly string[] Names =
    {
        "IN - Avengers: Endgame (2019)", "UK: SKY SPORTS NEWS HD", "Spider-Man: No Way Home",
        "Pokémon Detective Pikachu", "Breaking Bad", "Bad Boys for Life",
    };

    /// <summary>
    /// Gives the best of at most three results, or null when nothing matches.
    /// </summary>
    static string? First(string q) => FuzzySearch.Search(FuzzySearch.Prepare(Names, x => x), q, 3).FirstOrDefault();

    [Fact]
    public void Ranks_loose_queries_to_the_intended_title()
    {
        Assert.Equal(Names[0], First("endgame avengers"));   // any word order
        Assert.Equal(Names[0], First("aven end"));           // word prefixes
        Assert.Equal(Names[0], First("avengrs"));            // one typo
        Assert.Equal(Names[2], First("spiderman"));          // run together
        Assert.Equal(Names[3], First("pokemon"));            // accents
        Assert.Equal(Names[4], First("breaking bad"));       // phrase beats loose words
        Assert.Equal(Names[1], First("sky news"));
    }

    [Fact]
    public void Rejects_tags_noise_and_too_many_missing_words()
    {
        var e = FuzzySearch.Prepare(Names, x => x);
        Assert.DoesNotContain(Names[0], FuzzySearch.Search(e, "in", 10));   // a provider tag is no title
        Assert.Empty(FuzzySearch.Search(e, "zzzz", 5));
        Assert.Empty(FuzzySearch.Search(e, "4k fhd", 5));                   // only quality words
        Assert.Empty(FuzzySearch.Search(e, "breaking zzzz", 5));            // two words need both
    }

    [Fact]
    public void Normalize_and_StripTags_drop_provider_tags_and_quality_words()
    {
        // Normalize lowercases, turns punctuation into spaces, and drops leading tags and quality
        // words such as FHD and 4K. StripTags only removes the leading tag and keeps the rest as
        // written.
        Assert.Equal("spider man no way home", FuzzySearch.Normalize("Spider-Man: No Way Home"));
        Assert.Equal("sky sports golf", FuzzySearch.Normalize("|UK| SKY SPORTS GOLF FHD"));
        Assert.Equal("batchmates 2026 us", FuzzySearch.Normalize("4K-IN - Batchmates (2026) (US)"));
        Assert.Equal("Batchmates (2026) (US)", FuzzySearch.StripTags("4K-IN - Batchmates (2026) (US)"));
        Assert.Equal("Spider-Man: No Way Home", FuzzySearch.StripTags("Spider-Man: No Way Home"));
    }
}
