using System.Text.Json;
using System.Text.Json.Serialization;
using SelviLio.Models;

namespace SelviLio.Services;

/// <summary>One movie or episode in the download queue.</summary>
public sealed class DownloadJob
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Cover { get; set; }
    /// <summary>The series an episode belongs to; null for a movie.</summary>
    public int? SeriesId { get; set; }
    public string? SeriesName { get; set; }
    /// <summary>The file being written, in the folder chosen when the job was added.</summary>
    public string Path { get; set; } = "";
    public DlState State { get; set; }
    public long Bytes { get; set; }
    public long Total { get; set; }

    [JsonIgnore] public double Pct => Total > 0 ? Math.Min(100, Bytes * 100.0 / Total) : 0;
    [JsonIgnore] public bool IsDone => State == DlState.Done;
}

/// <summary>
/// Downloads movies and episodes over HTTP into the chosen folder, one at a time in the order they
/// were added. The queue is kept in downloads.json in the app's data folder, so unfinished jobs
/// continue at the next start, from where their file stopped.
/// </summary>
public sealed class DownloadService
{
    private const int Attempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _stateFile;
    private readonly List<DownloadJob> _jobs;
    private readonly object _gate = new();
    private readonly HttpClient _http;
    private SynchronizationContext? _ui;
    private bool _running;

    /// <summary>Raised on the thread that added the jobs when a job is added, moves on or progresses.</summary>
    public event Action? Changed;

    /// <summary>Where new jobs are saved; the Downloads screen lets the user choose it.</summary>
    public string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "SelviLio", "Downloads");

    public DownloadService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio", "downloads.json"))
    { }

    internal DownloadService(string stateFile)
    {
        _stateFile = stateFile;
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // Same identity as the catalogue calls; some panels reject unknown User-Agents.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VLC/3.0.20 LibVLC/3.0.20");
        _jobs = Load();
        // A job cut off by the last exit starts again from its partial file.
        foreach (var j in _jobs.Where(j => j.State is DlState.Downloading or DlState.Waiting)) j.State = DlState.Queued;
        if (_jobs.Any(j => j.State == DlState.Queued)) Pump();
    }

    /// <summary>Jobs not finished or failed yet.</summary>
    public int ActiveCount { get { lock (_gate) return _jobs.Count(j => j.State is not (DlState.Done or DlState.Failed)); } }

    public DownloadJob? Find(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        lock (_gate) return _jobs.FirstOrDefault(j => j.Url == url);
    }

    public void AddMovie(VodItem v) =>
        Add(new DownloadJob { Url = v.StreamUrl ?? "", Title = v.Name, Cover = v.Cover });

    public void AddEpisode(Episode ep, int seriesId, string name, string? cover) =>
        Add(new DownloadJob
        {
            Url = ep.StreamUrl ?? "", Title = $"{name} {ep.EpLabel} {ep.Title}".Trim(), Cover = cover,
            SeriesId = seriesId, SeriesName = name,
        });

    private void Add(DownloadJob job)
    {
        if (string.IsNullOrEmpty(job.Url) || Find(job.Url) != null) return;
        _ui = SynchronizationContext.Current ?? _ui;
        job.Path = Path.Combine(Folder, FileName(job));
        lock (_gate) _jobs.Add(job);
        SaveNow();
        Raise();
        Pump();
    }

    /// <summary>Writes the queue and each job's progress, so a restart picks it up.</summary>
    public void SaveNow()
    {
        try
        {
            string json;
            lock (_gate) json = JsonSerializer.Serialize(_jobs);
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            File.WriteAllText(_stateFile, json);
        }
        catch { /* the queue is saved again at the next change */ }
    }

    private List<DownloadJob> Load()
    {
        try
        {
            return File.Exists(_stateFile)
                ? JsonSerializer.Deserialize<List<DownloadJob>>(File.ReadAllText(_stateFile)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    // The title with the stream's own extension, made safe for a file name.
    private static string FileName(DownloadJob job)
    {
        var ext = Path.GetExtension(new Uri(job.Url).AbsolutePath);
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '\\', '/' }).ToHashSet();
        var name = new string(job.Title.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        return (name.Length == 0 ? "download" : name) + (ext.Length > 0 ? ext : ".mp4");
    }

    // One worker drains the queue in order; Add starts it when it isn't running.
    private void Pump()
    {
        lock (_gate)
        {
            if (_running) return;
            _running = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                DownloadJob? job;
                lock (_gate)
                {
                    job = _jobs.FirstOrDefault(j => j.State == DlState.Queued);
                    if (job == null) { _running = false; return; }
                }
                await RunAsync(job);
            }
        });
    }

    private async Task RunAsync(DownloadJob job)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                job.State = DlState.Downloading;
                Raise();
                await FetchAsync(job);
                job.State = DlState.Done;
                break;
            }
            catch
            {
                if (attempt >= Attempts) { job.State = DlState.Failed; break; }
                job.State = DlState.Waiting;
                Raise();
                await Task.Delay(RetryDelay);
            }
        }
        SaveNow();
        Raise();
    }

    // Continues a partial file with a Range request; a server that ignores Range sends the
    // whole file, which then replaces it.
    private async Task FetchAsync(DownloadJob job)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(job.Path)!);
        long have = File.Exists(job.Path) ? new FileInfo(job.Path).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, job.Url);
        if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        // The whole file is already here.
        if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && have > 0) { job.Bytes = job.Total = have; return; }
        resp.EnsureSuccessStatusCode();
        bool partial = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (!partial) have = 0;
        job.Bytes = have;
        job.Total = have + (resp.Content.Headers.ContentLength ?? 0);
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = new FileStream(job.Path, partial ? FileMode.Append : FileMode.Create, FileAccess.Write);
        var buf = new byte[81920];
        int read, lastPct = (int)job.Pct;
        while ((read = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, read));
            job.Bytes += read;
            if ((int)job.Pct != lastPct) { lastPct = (int)job.Pct; Raise(); }
        }
        if (job.Total < job.Bytes) job.Total = job.Bytes;
    }

    private void Raise()
    {
        var ui = _ui;
        if (ui != null) ui.Post(_ => Changed?.Invoke(), null);
        else Changed?.Invoke();
    }
}
