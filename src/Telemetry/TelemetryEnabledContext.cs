namespace EPiServer.Telemetry;

/// <summary>
/// The values that an <see cref="ITelemetryEnabledRule" /> decides on.
/// </summary>
public class TelemetryEnabledContext
{
    /// <summary>
    /// Gets or sets the geo fence region that telemetry must stay within.
    /// </summary>
    public string GeoFenceRegion { get; set; } = string.Empty;
}
