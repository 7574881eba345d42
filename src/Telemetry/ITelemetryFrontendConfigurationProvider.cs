using System.Text.Json.Nodes;

namespace EPiServer.Telemetry;

/// <summary>
/// Provides the telemetry settings for the browser.
/// </summary>
public interface ITelemetryFrontendConfigurationProvider
{
    /// <summary>
    /// Gets the settings for the browser-side telemetry script, or an empty object when telemetry is disabled.
    /// </summary>
    Task<JsonNode> GetConfigurationAsync(CancellationToken cancellationToken = default);
}
