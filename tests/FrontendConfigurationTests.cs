/*
 * Checks what the browser settings provider returns and whether anything is sent. Each case builds
 * its own TelemetryHost and reads the captured batches and the provider's JSON. An enabled host
 * yields every configured value, while each disabling condition yields an empty object and no
 * messages.
 */
using EPiServer.Telemetry;
using Microsoft.Extensions.DependencyInjection;

namespace SegmentTelemetry.Tests;

public class FrontendConfigurationTests
{
    [Fact]
    public async Task Enabled_GivesFullBrowserSettings()
    {
        using var host = new TelemetryHost();

        // The expected JSON follows the option values TelemetryHost sets, with writeKey taken from
        // ApplicationKey.
        Assert.Equal(
            """{"writeKey":"key","productName":"Orchestrate","subProductName":"Content Management PaaS","masterCustomerId":"site1","organizationId":"org","organizationName":"Acme","environmentId":"env","hasTurnstile":true,"instanceName":"web1"}""",
            (await host.Frontend.GetConfigurationAsync()).ToJsonString());
    }

    /// <summary>
    /// Each row breaks exactly one condition: an empty EnvironmentId, an empty OrganizationId, a
    /// Development host environment, Enabled false, or a rule that answers false.
    /// </summary>
    [Theory]
    [InlineData("", "org", "Production", true, true)]
    [InlineData("env", "", "Production", true, true)]
    [InlineData("env", "org", "Development", true, true)]
    [InlineData("env", "org", "Production", false, true)]
    [InlineData("env", "org", "Production", true, false)]
    public async Task Disabled_SendsNothingAndGivesEmptySettings(
        string environmentId, string organizationId, string environmentName, bool enabled, bool ruleAllows)
    {
        // FixedRule is registered before AddSegmentTelemetry adds its own rule, so both rules are
        // consulted and either one can block.
        using var host = new TelemetryHost(
            options =>
            {
                options.EnvironmentId = environmentId;
                options.OrganizationId = organizationId;
                options.Enabled = enabled;
            },
            environmentName: environmentName,
            registerFirst: services => services.AddSingleton<ITelemetryEnabledRule>(new FixedRule(ruleAllows)));

        await host.TrackAsync();
        await host.Tracker.IdentifyAsync("u1", new TelemetryIdentificationOptions());

        Assert.Empty(host.Messages);
        Assert.Equal("{}", (await host.Frontend.GetConfigurationAsync()).ToJsonString());
    }

    private sealed class FixedRule(bool allows) : ITelemetryEnabledRule
    {
        public Task<bool> IsEnabledAsync(TelemetryEnabledContext context, CancellationToken cancellationToken = default) =>
            Task.FromResult(allows);
    }
}
