namespace EPiServer.Telemetry;

/// <summary>
/// A rule that decides whether telemetry may be sent. Every registered rule is checked before
/// anything is sent, and any rule that answers <c>false</c> blocks sending.
/// </summary>
public interface ITelemetryEnabledRule
{
    /// <summary>
    /// Determines whether telemetry is enabled for the given context.
    /// </summary>
    Task<bool> IsEnabledAsync(TelemetryEnabledContext context, CancellationToken cancellationToken = default);
}
