namespace EPiServer.Telemetry;

/// <summary>
/// Options for tracking an event.
/// </summary>
public class TelemetryTrackingOptions
{
    /// <summary>
    /// Gets or sets the id of the user who caused the event.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Gets or sets the properties sent with the event.
    /// </summary>
    public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
}
