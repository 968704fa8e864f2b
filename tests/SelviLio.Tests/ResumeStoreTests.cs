/*
 * Tests how SettingsStore keeps resume points, lengths and watched marks. A point saved under one
 * URL is found for the same title under another host, scheme or credentials, while a URL without
 * that stream form only matches itself. Fresh empties the rows, saves an unknown url so the cached
 * identity map is rebuilt, then sets VodResume.
 */
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class ResumeStoreTests
{
    /// <summary>
    /// A and B are the same movie id 77 with different host, credentials, scheme, case and
    /// extension; M and M2 are plain HLS links.
    /// </summary>
    const string A = "http://a.tv/movie/u1/p1/77.mkv", B = "https://b.tv:8080/MOVIE/u2/p2/77.mp4";
    const string M = "http://cdn.tv/hls/film.m3u8", M2 = "http://cdn2.tv/hls/film.m3u8";
    static AppSettings S => SettingsStore.Current;

    // Empty rows; saving an unknown url also drops the store's cached identity map.
    static void Fresh(bool resume = true)
    {
        S.VodResume = true; S.Resume = new(); S.ResumeLen = new(); S.Watched = new();
        SettingsStore.SaveResume("fresh", 0);
        S.VodResume = resume;
    }

    [Fact]
    public void SelfCheck_continue_cases_all_pass()
    {
        var lines = SettingsStore.SelfCheck().Split(Environment.NewLine);
        // Nine lines, one per case, each must start with OK.
        Assert.Equal(9, lines.Length);
        Assert.All(lines, l => Assert.StartsWith("OK", l));
    }

    [Fact]
    public void Resume_point_belongs_to_the_title_whatever_host_or_credentials()
    {
        Fresh();
        SettingsStore.SaveResume(A, 600_000, 6_000_000);
        // 600,000 of 6,000,000 ms gives progress 0.1; a series URL with the same id is another
        // title.
        Assert.Equal((600_000L, 0.1), (SettingsStore.GetResume(B), SettingsStore.Progress(B)));
        Assert.Equal(0, SettingsStore.GetResume("http://a.tv/series/u1/p1/77.mkv"));
        // Saving under B replaces A's row, and 5,900,000 of 6,000,000 counts as finished.
        SettingsStore.SaveResume(B, 5_900_000, 6_000_000);
        Assert.Equal(new[] { B }, S.Resume.Keys);
        Assert.Equal(new[] { B }, S.ResumeLen.Keys);
        Assert.True(SettingsStore.Finished(A));
        SettingsStore.SaveResume(A, 9_999);   // under the 10 s floor: the title's row goes
        Assert.Empty(S.Resume);
        Assert.Empty(S.ResumeLen);
        SettingsStore.SaveResume(M, 10_000);  // no stream identity: the exact url only
        // With no length saved, progress is 0.
        Assert.Equal((10_000L, 0L, 0.0), (SettingsStore.GetResume(M), SettingsStore.GetResume(M2), SettingsStore.Progress(M)));
        SettingsStore.SaveResume(M, 7_000_000, 6_000_000);
        Assert.Equal(1.0, SettingsStore.Progress(M));
    }

    [Fact]
    public void Resume_off_neither_saves_nor_reads()
    {
        Fresh();
        SettingsStore.SaveResume(A, 60_000, 120_000);
        S.VodResume = false;
        SettingsStore.SaveResume(B, 90_000);
        // With VodResume off, reads give 0 and B's save is dropped, so A's row still holds 60,000.
        Assert.Equal((0L, 0.0), (SettingsStore.GetResume(A), SettingsStore.Progress(A)));
        Assert.Equal(60_000, S.Resume[A]);
    }

    [Fact]
    public void SaveResume_keeps_the_200_most_recently_saved_rows()
    {
        Fresh();
        static string U(int i) => $"http://h/movie/u/p/{i}.mkv";
        for (int i = 0; i < 200; i++) SettingsStore.SaveResume(U(i), 60_000, 90_000);
        SettingsStore.SaveResume(U(0), 70_000);   // saved again: now the newest
        SettingsStore.SaveResume(U(200), 60_000);
        // U(0) was saved again, so the 201st row evicts U(1) from both maps; resaving U(0) without
        // a length kept its 90,000.
        Assert.Equal((200, 199), (S.Resume.Count, S.ResumeLen.Count));   // U(200) has no length
        Assert.Equal((70_000L, 0L, 60_000L), (SettingsStore.GetResume(U(0)), SettingsStore.GetResume(U(1)), SettingsStore.GetResume(U(200))));
        Assert.Equal(90_000, S.ResumeLen[U(0)]);
    }

    [Fact]
    public void MarkWatched_marks_the_title_on_every_host_and_drops_its_resume_row()
    {
        Fresh();
        SettingsStore.SaveResume(A, 60_000, 6_000_000);
        SettingsStore.MarkWatched(A);
        Assert.True(SettingsStore.IsWatched(B));
        Assert.Equal(0, SettingsStore.GetResume(B));
        Assert.True(SettingsStore.Finished(B));    // no row: the mark decides
        SettingsStore.SaveResume(B, 60_000, 6_000_000);
        Assert.False(SettingsStore.Finished(A));   // a row decides over the mark
        // Marking twice leaves one mark, even with resume off, and for M the mark covers that
        // exact URL only.
        Fresh(resume: false);
        SettingsStore.MarkWatched(M);
        SettingsStore.MarkWatched(M);
        Assert.Equal((true, false), (SettingsStore.IsWatched(M), SettingsStore.IsWatched(M2)));
        Assert.Single(S.Watched);
    }
}
