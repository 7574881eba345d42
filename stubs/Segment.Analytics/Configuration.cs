/*
 * Stand-in for Segment's C# analytics client, which no package registry here serves: the settings
 * of the Analytics client, with only the constructor that the telemetry library calls.
 */
using Segment.Analytics.Utilities;

namespace Segment.Analytics;

/// <summary>
/// The settings of an <see cref="Analytics" /> client.
/// </summary>
public class Configuration
{
    /// <param name="writeKey">The write key, sent as the basic-auth user name.</param>
    /// <param name="flushAt">How many waiting messages make a batch that is sent at once.</param>
    /// <param name="flushInterval">Every how many seconds the waiting messages are sent.</param>
    /// <param name="autoAddSegmentDestination">Whether messages are sent at all; if not, they only wait.</param>
    /// <param name="apiHost">Where batches are POSTed (to its /b); https unless it names a scheme.</param>
    /// <param name="cdnHost">Accepted for the callers; the stand-in fetches no CDN settings.</param>
    /// <param name="useSynchronizedDispatcher">Whether a call that fills a batch returns only when it is sent.</param>
    /// <param name="storageProvider">Where messages wait to be sent.</param>
    public Configuration(
        string? writeKey,
        int flushAt = 20,
        int flushInterval = 30,
        bool autoAddSegmentDestination = true,
        string? apiHost = null,
        string? cdnHost = null,
        bool useSynchronizedDispatcher = false,
        InMemoryStorageProvider? storageProvider = null)
    {
        WriteKey = writeKey ?? string.Empty;
        FlushAt = flushAt;
        FlushInterval = flushInterval;
        AutoAddSegmentDestination = autoAddSegmentDestination;
        ApiHost = apiHost ?? "api.segment.io/v1";
        UseSynchronizedDispatcher = useSynchronizedDispatcher;
        StorageProvider = storageProvider ?? new InMemoryStorageProvider();
    }

    internal string WriteKey { get; }

    internal int FlushAt { get; }

    internal int FlushInterval { get; }

    internal bool AutoAddSegmentDestination { get; }

    internal string ApiHost { get; }

    internal bool UseSynchronizedDispatcher { get; }

    internal InMemoryStorageProvider StorageProvider { get; }
}
