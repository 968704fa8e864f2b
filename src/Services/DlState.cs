/*
 * Names the six states a download job can be in, each with a fixed integer value.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelviLio.Services;

/// <summary>Job lifecycle.</summary>
public enum DlState
{
    /// <summary>
    /// Explicit numbers keep each state's integer value the same if members are reordered.
    /// </summary>
    Queued = 0,
    Downloading = 1,
    Waiting = 2,
    Paused = 3,
    Done = 4,
    Failed = 5
}
