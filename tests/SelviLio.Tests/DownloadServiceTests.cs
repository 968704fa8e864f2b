/*
 * Runs DownloadService end to end against a small loopback HTTP server that serves a fixed
 * 300,000-byte body, and can cut off or stall its first reply or ignore Range. Each test gives a
 * service a fresh folder and state file, adds or loads a job, and polls with Until until the job
 * reaches a state. It then compares the written file byte for byte with Body and checks the Range
 * headers the server recorded. A second service built on the same state file shows what the queue
 * persisted.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelviLio.Models;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class DownloadServiceTests
{
    /// <summary>
    /// Each byte is computed from its index, so the body has no short repeating block and a part
    /// written at the wrong offset would differ from Body; at 300,000 bytes a 100,000-byte cut is
    /// exactly a third.
    /// </summary>
    static readonly byte[] Body = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 + i / 256)).ToArray();

    // Serves Body on a free loopback port, answering Range with 206 when honorRange; the first
    // reply can be cut off after cutFirst bytes, or stop there and hold the connection open (holdFirst).
    sealed class Server : IDisposable
    {
        readonly TcpListener _l = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Holds one entry per accepted request, in arrival order: the Range value, or null when
        /// none was sent. It is locked because each connection is served on its own task.
        /// </summary>
        public readonly List<string?> Ranges = new();

        public Server(int cutFirst = 0, bool honorRange = true, bool holdFirst = false)
        {
            _l.Start();
            // The accept loop runs until Dispose stops the listener. The counter n lets only the
            // first connection get the cut and hold options.
            _ = Task.Run(async () =>
            {
                for (int n = 0; ; n++)
                {
                    var c = await _l.AcceptTcpClientAsync();
                    _ = Serve(c, n == 0 ? cutFirst : 0, honorRange, n == 0 && holdFirst);
                }
            });
        }

        /// <summary>
        /// Reads header lines up to the blank line and records Range. It answers 206 with
        /// Content-Range when resuming past 0, and 200 otherwise. It writes the rest of the body,
        /// or only cut bytes of it, then half-closes the send side so the client sees end of
        /// stream.
        /// </summary>
        async Task Serve(TcpClient c, int cut, bool honorRange, bool hold)
        {
            using var _ = c;
            var s = c.GetStream();
            var r = new StreamReader(s, Encoding.ASCII);
            string? range = null;
            for (string? line; !string.IsNullOrEmpty(line = await r.ReadLineAsync());)
                if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
            lock (Ranges) Ranges.Add(range);
            // Skips the six characters of "bytes=" and the trailing dash, so "bytes=100000-" gives
            // 100000. With honorRange false the whole body is sent from 0 even when a range was
            // asked for.
            int from = honorRange && range != null ? int.Parse(range[6..^1]) : 0;
            // Content-Length always counts the full remainder, so a cut reply is shorter than
            // announced.
            var head = (from > 0 ? $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{Body.Length - 1}/{Body.Length}\r\n"
                : "HTTP/1.1 200 OK\r\n") + $"Content-Length: {Body.Length - from}\r\nConnection: close\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(head));
            await s.WriteAsync(Body.AsMemory(from, cut > 0 ? cut : Body.Length - from));
            // Keeps the socket open with no more data, leaving the client mid-transfer long enough
            // to pause or remove the job.
            if (hold) await Task.Delay(10_000);
            c.Client.Shutdown(SocketShutdown.Send);
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)_l.LocalEndpoint).Port}{path}";
        public void Dispose() => _l.Stop();
    }

    /// <summary>
    /// Polls every 20 ms up to 500 times, about 10 s, then asserts, so a state never reached fails
    /// the test instead of hanging.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>
    /// The same URL is added twice and an item without a URL once; the expected result is one job,
    /// one persisted entry, and ':' and '?' turned into '_' in the file name.
    /// </summary>
    [Fact]
    public async Task AddMovie_downloads_the_stream_into_the_folder_once()
    {
        using var server = new Server();
        var dir = Path.Combine(TestData.Root, Guid.NewGuid().ToString("N"));
        var svc = new DownloadService(Path.Combine(dir, "downloads.json")) { Folder = Path.Combine(dir, "out") };
        var url = server.Url("/movie/u/p/7.mkv");
        svc.AddMovie(new VodItem { Name = "Film: One?", StreamUrl = url });
        svc.AddMovie(new VodItem { Name = "Again", StreamUrl = url });
        svc.AddMovie(new VodItem { Name = "No url" });
        var job = svc.Find(url)!;
        await Until(() => job.IsDone);
        Assert.Equal((0, 100.0, DlState.Done), (svc.ActiveCount, job.Pct, job.State));
        Assert.Single(System.Text.Json.JsonSerializer.Deserialize<List<DownloadJob>>(File.ReadAllText(Path.Combine(dir, "downloads.json")))!);
        Assert.Equal(Path.Combine(dir, "out", "Film_ One_.mkv"), job.Path);
        Assert.Equal(Body, File.ReadAllBytes(job.Path));
        Assert.Null(svc.Find(server.Url("/movie/u/p/8.mkv")));
    }

    /// <summary>
    /// Runs against a server that resumes with 206 and one that always restarts with 200. Both must
    /// end with the exact body, so the service has to cope with a server that ignores its Range.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Cut_off_job_continues_in_a_new_service_on_the_same_state_file(bool serverHonorsRange)
    {
        using var server = new Server(cutFirst: 100_000, honorRange: serverHonorsRange);
        var dir = Path.Combine(TestData.Root, Guid.NewGuid().ToString("N"));
        var state = Path.Combine(dir, "downloads.json");
        var first = new DownloadService(state) { Folder = dir };
        var url = server.Url("/series/u/p/12.mp4");
        first.AddEpisode(new Episode { StreamUrl = url, Season = "1", EpisodeNum = 2, Title = "Pilot" }, 5, "Show", null);
        var cut = first.Find(url)!;
        await Until(() => cut.State == DlState.Waiting);   // the retry is 5 s away
        Assert.Equal((100_000L, 1), (new FileInfo(cut.Path).Length, first.ActiveCount));
        Assert.InRange(cut.Pct, 33.3, 33.4);
        // Writes the state to disk so the second service on the same file sees the partial job.
        first.SaveNow();

        // The new service finishes the job on its own. Its title is built as series name, S
        // season, E number, then episode title.
        var job = new DownloadService(state).Find(url)!;
        await Until(() => job.IsDone);
        Assert.Equal((5, "Show S1E2 Pilot", Path.Combine(dir, "Show S1E2 Pilot.mp4")), (job.SeriesId, job.Title, job.Path));
        Assert.Equal(new[] { null, "bytes=100000-" }, server.Ranges);
        Assert.Equal(Body, File.ReadAllBytes(job.Path));
        Assert.Equal((300_000L, 300_000L), (job.Bytes, job.Total));
    }

    static DownloadService NewService(out string dir)
    {
        dir = Path.Combine(TestData.Root, Guid.NewGuid().ToString("N"));
        return new DownloadService(Path.Combine(dir, "downloads.json")) { Folder = dir };
    }

    [Fact]
    public async Task Paused_job_keeps_its_partial_file_and_resumes_from_it()
    {
        using var server = new Server(cutFirst: 100_000, holdFirst: true);
        var svc = NewService(out var dir);
        var url = server.Url("/movie/u/p/3.mp4");
        svc.AddMovie(new VodItem { Name = "Film", StreamUrl = url });
        var job = svc.Find(url)!;
        await Until(() => job.Bytes == 100_000);
        svc.Pause(job);
        await Until(() => File.Exists(job.Path) && new FileInfo(job.Path).Length == 100_000);
        Assert.Equal(DlState.Paused, job.State);
        // The worker saves the queue again as it stops: read it once that write is whole.
        await Until(() => new DownloadService(Path.Combine(dir, "downloads.json")).Find(url)?.State == DlState.Paused);

        svc.Resume(job);
        await Until(() => job.IsDone);
        Assert.Equal(new[] { null, "bytes=100000-" }, server.Ranges);
        Assert.Equal(Body, File.ReadAllBytes(job.Path));
    }

    [Fact]
    public async Task Retry_continues_a_failed_job_from_its_file()
    {
        using var server = new Server();
        var dir = Path.Combine(TestData.Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var url = server.Url("/series/u/p/4.mkv");
        var failed = new DownloadJob { Url = url, Title = "Show S1E1", Path = Path.Combine(dir, "Show S1E1.mkv"), State = DlState.Failed };
        File.WriteAllBytes(failed.Path, Body[..120_000]);
        File.WriteAllText(Path.Combine(dir, "downloads.json"), System.Text.Json.JsonSerializer.Serialize(new[] { failed }));
        var svc = new DownloadService(Path.Combine(dir, "downloads.json"));
        var job = svc.Find(url)!;
        // A Failed job loaded from the state file does not start on its own; it waits for Retry.
        Assert.Equal((DlState.Failed, 0), (job.State, svc.ActiveCount));

        svc.Retry(job);
        await Until(() => job.IsDone);
        Assert.Equal(new[] { "bytes=120000-" }, server.Ranges);
        Assert.Equal(Body, File.ReadAllBytes(job.Path));
    }

    [Fact]
    public async Task Removed_job_stops_and_leaves_no_file()
    {
        using var server = new Server(cutFirst: 100_000, holdFirst: true);
        var svc = NewService(out var dir);
        var url = server.Url("/movie/u/p/5.mp4");
        svc.AddMovie(new VodItem { Name = "Gone", StreamUrl = url });
        var job = svc.Find(url)!;
        await Until(() => job.Bytes == 100_000);
        svc.Remove(job);
        await Until(() => !File.Exists(job.Path));
        Assert.Null(svc.Find(url));
        Assert.Empty(svc.Jobs);
        Assert.Null(new DownloadService(Path.Combine(dir, "downloads.json")).Find(url));
    }
}
