namespace EPiServer.Telemetry;

/// <summary>
/// Sends usage telemetry.
/// </summary>
public interface ITelemetryTracker
{
    /// <summary>
    /// Tracks an event with the given name.
    /// </summary>
    ValueTask TrackAsync(string eventName, TelemetryTrackingOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Identifies a user and ties the user to the organization.
    /// </summary>
    ValueTask IdentifyAsync(string userId, TelemetryIdentificationOptions options, CancellationToken cancellationToken = default);
}
