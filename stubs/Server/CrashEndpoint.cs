using System.Text.Json.Nodes;
using static SelviLio.Stubs.StubServer;

namespace SelviLio.Stubs;

/// <summary>
/// Stand-in for the crash-report endpoint (CrashReporter.Url): POST /api/crash-report. Reports
/// are kept in memory, so a test can read what arrived.
/// </summary>
public sealed class CrashEndpoint
{
    public sealed record Report(string? AppVersion, string? Device, string? Os, string Detail, DateTimeOffset ReceivedAt);

    private readonly List<Report> _reports = [];

    public IReadOnlyList<Report> Reports { get { lock (_reports) return _reports.ToList(); } }

    public void Map(WebApplication app) => app.MapPost("/api/crash-report", (JsonObject b) =>
    {
        var detail = Str(b, "detail");
        if (string.IsNullOrWhiteSpace(detail)) return Error(400, "detail is required.");
        lock (_reports) _reports.Add(new Report(Str(b, "appVersion"), Str(b, "device"), Str(b, "os"), detail, DateTimeOffset.UtcNow));
        return Results.Created();
    });
}
