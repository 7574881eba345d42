/*
 * Builds the settings object for the browser-side Segment script. It first runs the same
 * enablement check as the tracker: the Enabled option, then each registered ITelemetryEnabledRule
 * in order, stopping at the first rule that says no. When any check fails it returns an empty JSON
 * object, so the browser receives no write key.
 */
using Microsoft.Extensions.Options;
using System.Text.Json.Nodes;

namespace EPiServer.Telemetry.Segment;

internal class SegmentTelemetryFrontendConfigurationProvider : ITelemetryFrontendConfigurationProvider
{
    private readonly SegmentTelemetryOptions _telemetryOptions;
    private readonly IEnumerable<ITelemetryEnabledRule> _telemetryEnabledRules;

    public SegmentTelemetryFrontendConfigurationProvider(
        IOptions<SegmentTelemetryOptions> telemetryOptions,
        IEnumerable<ITelemetryEnabledRule> telemetryEnabledRules)
    {
        _telemetryOptions = telemetryOptions.Value;
        _telemetryEnabledRules = telemetryEnabledRules;
    }

    public async Task<JsonNode> GetConfigurationAsync(CancellationToken cancellationToken = default)
    {
        if (!await IsEnabledAsync(cancellationToken))
        {
            return new JsonObject();
        }

        // A null ApplicationKey becomes a JSON null. The post-configurer disables telemetry
        // whenever EnvironmentId is empty, so hasTurnstile is always true in this object.
        return new JsonObject
        {
            ["writeKey"] = _telemetryOptions.ApplicationKey,
            ["productName"] = _telemetryOptions.ProductName,
            ["subProductName"] = _telemetryOptions.SubProductName,
            ["masterCustomerId"] = _telemetryOptions.MasterCustomerId,
            ["organizationId"] = _telemetryOptions.OrganizationId,
            ["organizationName"] = _telemetryOptions.OrganizationName,
            ["environmentId"] = _telemetryOptions.EnvironmentId,
            ["hasTurnstile"] = !string.IsNullOrEmpty(_telemetryOptions.EnvironmentId),
            ["instanceName"] = _telemetryOptions.InstanceName
        };
    }

    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken = default)
    {
        if (!_telemetryOptions.Enabled)
        {
            return false;
        }

        TelemetryEnabledContext context = new TelemetryEnabledContext
        {
            GeoFenceRegion = _telemetryOptions.GeoFenceRegion
        };

        foreach (ITelemetryEnabledRule telemetryEnabledRule in _telemetryEnabledRules)
        {
            if (!await telemetryEnabledRule.IsEnabledAsync(context, cancellationToken))
            {
                return false;
            }
        }

        return true;
    }
}
