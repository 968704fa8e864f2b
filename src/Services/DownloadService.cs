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

    // The Downloads screen's row: the cover, the state as the movie page labels it, and the one
    // action the state allows.
    [JsonIgnore] public DownloadJob Self => this;
    [JsonIgnore] public Microsoft.UI.Xaml.Media.ImageSource? CoverImage => SafeImage.From(Cover);
    [JsonIgnore] public string StateText => State switch
    {
        DlState.Done => "Play offline",
        DlState.Downloading => $"Downloading {Pct:0}%",
        DlState.Paused => $"Paused {Pct:0}%",
        DlState.Failed => "Download failed",
        DlState.Waiting => "Retrying…",
        _ => "Queued",
    };
    [JsonIgnore] public string ActionText => State switch
    {
        DlState.Done => "Play",
        DlState.Paused => "Resume",
        DlState.Failed => "Retry",
        _ => "Pause",
    };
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
    // The job the worker is on, and what stops it when that job is paused or removed.
    private (DownloadJob? Job, CancellationTokenSource? Stop) _current;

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

    /// <summary>The queue in the order the jobs were added.</summary>
    public IReadOnlyList<DownloadJob> Jobs { get { lock (_gate) return _jobs.ToList(); } }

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

    /// <summary>Stops a job that is not finished; its partial file stays for Resume.</summary>
    public void Pause(DownloadJob job)
    {
        lock (_gate)
        {
            if (job.State is DlState.Done or DlState.Failed or DlState.Paused) return;
            job.State = DlState.Paused;
            if (_current.Job == job) _current.Stop!.Cancel();
        }
        SaveNow();
        Raise();
    }

    /// <summary>Queues a paused job again; it continues from its partial file.</summary>
    public void Resume(DownloadJob job) => Requeue(job, DlState.Paused);

    /// <summary>Queues a failed job again, from where its file stopped.</summary>
    public void Retry(DownloadJob job) => Requeue(job, DlState.Failed);

    private void Requeue(DownloadJob job, DlState from)
    {
        lock (_gate)
        {
            if (job.State != from) return;
            job.State = DlState.Queued;
        }
        _ui = SynchronizationContext.Current ?? _ui;
        SaveNow();
        Raise();
        Pump();
    }

    /// <summary>Takes a job off the queue and deletes its file unless it finished; the file of the
    /// job being downloaded is deleted by the worker once it has stopped writing it.</summary>
    public void Remove(DownloadJob job)
    {
        bool running;
        lock (_gate)
        {
            if (!_jobs.Remove(job)) return;
            running = _current.Job == job;
            if (running) _current.Stop!.Cancel();
        }
        if (!running && !job.IsDone) DeleteFile(job);
        SaveNow();
        Raise();
    }

    private static void DeleteFile(DownloadJob job)
    {
        try { File.Delete(job.Path); } catch { /* in use or gone; the job is off the queue either way */ }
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
                var stop = new CancellationTokenSource();
                lock (_gate)
                {
                    job = _jobs.FirstOrDefault(j => j.State == DlState.Queued);
                    if (job == null) { _running = false; return; }
                    _current = (job, stop);
                }
                await RunAsync(job, stop.Token);
                bool removed;
                lock (_gate) { _current = default; removed = !_jobs.Contains(job); }
                if (removed) DeleteFile(job);
            }
        });
    }

    // A paused or removed job stops at once and keeps the state Pause or Remove gave it.
    private async Task RunAsync(DownloadJob job, CancellationToken stop)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                if (!Set(job, DlState.Downloading, stop)) break;
                Raise();
                await FetchAsync(job, stop);
                Set(job, DlState.Done, stop);
                break;
            }
            catch
            {
                if (attempt >= Attempts) { Set(job, DlState.Failed, stop); break; }
                if (!Set(job, DlState.Waiting, stop)) break;
                Raise();
                try { await Task.Delay(RetryDelay, stop); } catch (OperationCanceledException) { break; }
            }
        }
        SaveNow();
        Raise();
    }

    private bool Set(DownloadJob job, DlState state, CancellationToken stop)
    {
        lock (_gate)
        {
            if (stop.IsCancellationRequested) return false;
            job.State = state;
            return true;
        }
    }

    // Continues a partial file with a Range request; a server that ignores Range sends the
    // whole file, which then replaces it.
    private async Task FetchAsync(DownloadJob job, CancellationToken stop)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(job.Path)!);
        long have = File.Exists(job.Path) ? new FileInfo(job.Path).Length : 0;
        using var req = new HttpRequestMessage(HttpMethod.Get, job.Url);
        if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stop);
        // The whole file is already here.
        if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && have > 0) { job.Bytes = job.Total = have; return; }
        resp.EnsureSuccessStatusCode();
        bool partial = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (!partial) have = 0;
        job.Bytes = have;
        job.Total = have + (resp.Content.Headers.ContentLength ?? 0);
        await using var src = await resp.Content.ReadAsStreamAsync(stop);
        await using var dst = new FileStream(job.Path, partial ? FileMode.Append : FileMode.Create, FileAccess.Write);
        var buf = new byte[81920];
        int read, lastPct = (int)job.Pct;
        while ((read = await src.ReadAsync(buf, stop)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, read), stop);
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
