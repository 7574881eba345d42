/*
 * Checks that AddSegmentTelemetry keeps registrations made before it: calling it twice leaves one
 * geo fencing rule, and a tracker the application registered first is the one resolved.
 */
using EPiServer.DependencyInjection;
using EPiServer.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace SegmentTelemetry.Tests;

public class RegistrationTests
{
    [Fact]
    public void AddingTwice_LeavesOneGeoFencingRule()
    {
        using var host = new TelemetryHost(registerFirst: services => services.AddSegmentTelemetry());

        Assert.Single(host.Services.GetServices<ITelemetryEnabledRule>());
    }

    [Fact]
    public void TrackerTheApplicationRegisteredFirst_IsKept()
    {
        using var host = new TelemetryHost(registerFirst: services => services.AddScoped<ITelemetryTracker, ApplicationTracker>());

        Assert.IsType<ApplicationTracker>(host.Tracker);
    }

    /// <summary>
    /// Both members return a completed default ValueTask, because the test only checks which type
    /// is resolved.
    /// </summary>
    private sealed class ApplicationTracker : ITelemetryTracker
    {
        public ValueTask TrackAsync(string eventName, TelemetryTrackingOptions options, CancellationToken cancellationToken) => default;

        public ValueTask IdentifyAsync(string userId, TelemetryIdentificationOptions options, CancellationToken cancellationToken = default) => default;
    }
}
