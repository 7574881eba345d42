/*
 * Sends track, identify and group calls to the Segment Analytics client, adding product, instance,
 * organization and environment details as traits. Each public call first checks the Enabled option
 * and then every ITelemetryEnabledRule in order, and returns without sending if any of them says
 * no. Caller-supplied properties are copied into a new dictionary first and the fixed traits are
 * then written over them, so a caller key such as userId is replaced. Identify is always followed
 * by a group call keyed on MasterCustomerId, which ties the user to the organization group.
 */
using Microsoft.Extensions.Options;

namespace EPiServer.Telemetry.Segment;

internal class SegmentTelemetryTracker : ITelemetryTracker
{
    private readonly SegmentTelemetryOptions _telemetryOptions;
    private readonly global::Segment.Analytics.Analytics _analytics;
    private readonly IEnumerable<ITelemetryEnabledRule> _telemetryEnabledRules;

    public SegmentTelemetryTracker(
        IOptions<SegmentTelemetryOptions> telemetryOptions,
        global::Segment.Analytics.Analytics analytics,
        IEnumerable<ITelemetryEnabledRule> telemetryEnabledRules)
    {
        _telemetryOptions = telemetryOptions.Value;
        _analytics = analytics;
        _telemetryEnabledRules = telemetryEnabledRules;
    }

    public async ValueTask TrackAsync(
        string eventName,
        TelemetryTrackingOptions options,
        CancellationToken cancellationToken)
    {
        // Arguments are validated before the enablement check, so a blank event name throws even
        // when telemetry is off.
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        ArgumentNullException.ThrowIfNull(options);

        if (!await IsEnabledAsync(cancellationToken))
        {
            return;
        }

        var traits = options.Properties.ToDictionary();

        AddTrackTraits(traits, options);
        AddSharedTraits(traits);

        _analytics.Track(eventName, traits);
    }

    public async ValueTask IdentifyAsync(
        string userId,
        TelemetryIdentificationOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentNullException.ThrowIfNull(options);

        if (!await IsEnabledAsync(cancellationToken))
        {
            return;
        }

        var traits = options.Traits.ToDictionary();

        AddIdentifyTraits(traits, options);
        AddSharedTraits(traits);

        _analytics.Identify(userId, traits);

        // Sent after every identify, so the group record carries the current organization name and
        // environment ids.
        SendGroupTrack();
    }

    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken)
    {
        if (!_telemetryOptions.Enabled)
        {
            return false;
        }

        TelemetryEnabledContext context = new TelemetryEnabledContext
        {
            GeoFenceRegion = _telemetryOptions.GeoFenceRegion
        };

        // The rules run on every call; after its first lookup, the geofencing rule answers from
        // its hourly cache.
        foreach (ITelemetryEnabledRule telemetryEnabledRule in _telemetryEnabledRules)
        {
            if (!await telemetryEnabledRule.IsEnabledAsync(context, cancellationToken))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ensure the Segment "group" object is updated with the latest environment information.
    /// </summary>
    private void SendGroupTrack()
    {
        var traits = new Dictionary<string, object>();

        AddGroupTraits(traits);
        AddSharedTraits(traits);

        // MasterCustomerId is the group id here, the same value that AddSharedTraits writes to the
        // groupId trait.
        _analytics.Group(_telemetryOptions.MasterCustomerId, traits);
    }

    private void AddSharedTraits(Dictionary<string, object> traits)
    {
        // These keys are always written last, so they keep the configured values even when caller
        // properties use the same names.
        traits["groupId"] = _telemetryOptions.MasterCustomerId;
        traits["environmentId"] = _telemetryOptions.EnvironmentId;
        traits["organizationId"] = _telemetryOptions.OrganizationId;
    }

    private void AddTrackTraits(Dictionary<string, object> traits, TelemetryTrackingOptions? options)
    {
        traits["productName"] = _telemetryOptions.ProductName;
        traits["subProductName"] = _telemetryOptions.SubProductName;
        traits["instanceName"] = _telemetryOptions.InstanceName;
        traits["userId"] = options?.UserId ?? string.Empty;

        // If the user ID is an email, we check if it is an internal user
        if (options?.UserId?.Contains('@') == true)
        {
            traits["isOptiUser"] = IsOptiUser(options.UserId);
        }
    }

    private void AddIdentifyTraits(Dictionary<string, object> traits, TelemetryIdentificationOptions? options)
    {
        traits["groupName"] = _telemetryOptions.OrganizationName;
        traits["instanceName"] = _telemetryOptions.InstanceName;
        traits["userId"] = options?.UserId ?? string.Empty;
        traits["email"] = options?.Email ?? string.Empty;
        traits["firstName"] = options?.FirstName ?? string.Empty;
        traits["lastName"] = options?.LastName ?? string.Empty;

        // Unlike tracking, any non-null email is tested here, even one without '@'; an empty
        // string yields false.
        if (options?.Email != null)
        {
            traits["isOptiUser"] = IsOptiUser(options.Email);
        }
    }

    /// <summary>
    /// Add traits for group (per user). The Group call is used to track a group of users and associate the user to the
    /// group in Segment.
    /// </summary>
    private void AddGroupTraits(Dictionary<string, object> traits)
    {
        traits["name"] = _telemetryOptions.OrganizationName;
        traits["hasTurnstile"] = !string.IsNullOrEmpty(_telemetryOptions.EnvironmentId);
    }

    private bool IsOptiUser(string userEmail)
    {
        // Case-insensitive suffix match against two fixed domains that each include the '@', so an
        // address on a subdomain of either one does not match.
        return userEmail.EndsWith("@dalnonix.com", StringComparison.OrdinalIgnoreCase) ||
               userEmail.EndsWith("@episerver.com", StringComparison.OrdinalIgnoreCase);
    }
}
