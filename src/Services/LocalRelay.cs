using System.Net;
using System.Net.Sockets;

namespace SelviLio.Services;

/// <summary>
/// Gives the LibVLCSharp player a plain http:// loopback URL whose response is the provider's RAW
/// MPEG-TS bytes, so VLC's own demuxer opens it. Fully transparent relay: same bytes, same TS.
/// <para>
/// Each request picks up the current session's token and provider URL and streams that URL until
/// the token fires. PlayUrl cancels the previous session, so the old connection is torn down, and
/// hands out a fresh nonce, which makes LibVLC open a new connection instead of reusing an old one.
/// </para>
/// </summary>
public sealed class LocalRelay : IDisposable
{
    private readonly TcpListener _listener;
    private static readonly HttpClient Http = CreateHttp();
    private volatile string? _providerUrl;
    private CancellationTokenSource _session = new();
    private readonly object _lock = new();
    private readonly object _recLock = new();
    private FileStream? _recStream;
    private int _nonce;

    private static HttpClient CreateHttp()
    {
        // Short ConnectTimeout so a dead host fails fast instead of waiting out the OS default.
        // Infinite Timeout is load-bearing: GetAsync completes at response HEADERS
        // (ResponseHeadersRead), and a finite overall Timeout would shear off a healthy long-lived
        // live-TS body read mid-stream.
        var h = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) });
        h.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        // Some panels reject blank/unknown agents.
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "VLC/3.0.23 LibVLC/3.0.23");
        return h;
    }

    public int Port { get; }

    public LocalRelay()
    {
        // Port 0 lets the OS pick a free loopback port; Port exposes the one chosen.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    /// <summary>The loopback URL LibVLC is pointed at. Cancels the previous session.</summary>
    public string PlayUrl(string providerUrl)
    {
        lock (_lock)
        {
            // Cancel can throw if the source was already disposed; the replacement source is
            // created regardless.
            try { _session.Cancel(); } catch { }
            _session = new CancellationTokenSource();
            _providerUrl = providerUrl;
            // The nonce only increases under _lock, so every URL handed out is distinct.
            return $"http://127.0.0.1:{Port}/s?n={++_nonce}";
        }
    }

    /// <summary>Starts (or, with null, stops) copying the relayed bytes to file. False when the
    /// file could not be opened, so nothing is recorded.</summary>
    public bool SetRecording(string? file)
    {
        lock (_recLock)
        {
            try { _recStream?.Flush(); _recStream?.Dispose(); } catch { }
            _recStream = null;
            if (file != null)
            {
                // FileShare.Read lets other programs read the recording while it grows;
                // FileMode.Create truncates an existing file.
                try { _recStream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read); }
                catch { _recStream = null; }
            }
            return file == null || _recStream != null;
        }
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { break; } // listener stopped on teardown
            _ = ServeClient(client);
        }
    }

    private async Task ServeClient(TcpClient client)
    {
        CancellationToken token;
        string? url;
        // Token and URL are captured together under _lock so a request can't pair one session's
        // token with another session's URL.
        lock (_lock) { token = _session.Token; url = _providerUrl; }
        try
        {
            using (client)
            using (var net = client.GetStream())
            {
                // The request itself is ignored; every request streams whatever URL the current
                // session holds, and the nonce only forces a new connection.
                await DrainRequest(net, token);
                if (string.IsNullOrEmpty(url)) return;
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                resp.EnsureSuccessStatusCode();
                var head = System.Text.Encoding.ASCII.GetBytes(
                    "HTTP/1.1 200 OK\r\nContent-Type: video/mp2t\r\nConnection: close\r\nCache-Control: no-cache\r\n\r\n");
                // Status and headers go out only after the provider answered with success, so a
                // failed upstream request or an error status just drops the connection without a 200.
                await net.WriteAsync(head, token);
                using var src = await resp.Content.ReadAsStreamAsync(token);
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await src.ReadAsync(buf, token)) > 0)
                {
                    // The player gets the bytes before the recording does, so a slow or failing
                    // disk write never delays playback.
                    await net.WriteAsync(buf.AsMemory(0, n), token);
                    // The null check outside the lock is only a fast path; the write itself runs
                    // under _recLock so SetRecording can't close the stream mid-write.
                    if (_recStream != null)
                    {
                        // Write errors are swallowed so a full disk or removed drive stops the
                        // recording without breaking the live stream.
                        try { lock (_recLock) _recStream?.Write(buf, 0, n); } catch { }
                    }
                }
            }
        }
        catch { /* cancelled / disconnected */ }
    }

    /// <summary>Reads the request line + headers up to the blank line that ends them.</summary>
    private static async Task DrainRequest(NetworkStream net, CancellationToken ct)
    {
        var buf = new byte[1];
        int nl = 0;
        // Reads one byte at a time and gives up after 8,192 bytes, so an oversized or endless
        // header can't stall the handler forever.
        for (int guard = 0; guard < 8192; guard++)
        {
            if (await net.ReadAsync(buf, ct) == 0) break;
            var c = (char)buf[0];
            // Counts consecutive line feeds while ignoring CR, so both "\r\n\r\n" and "\n\n" end
            // the headers.
            if (c == '\n') { if (++nl == 2) break; }
            else if (c != '\r') nl = 0;
        }
    }

    public void Dispose()
    {
        try { _session.Cancel(); } catch { }
        try { _listener.Stop(); } catch { }
        // Closes the recording last so buffered bytes are flushed after the stream stops.
        SetRecording(null);
    }
}
