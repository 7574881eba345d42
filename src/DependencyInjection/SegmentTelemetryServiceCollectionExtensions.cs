/*
 * Registers the Segment telemetry services: options with a configure delegate and a
 * post-configurer that can switch sending off, the geofencing rule, a scoped tracker built from
 * the bound options, and the browser settings provider. The tracker and the settings provider both
 * receive every registered ITelemetryEnabledRule, so rules registered elsewhere are checked by
 * both. Try-style registrations keep whatever the application registered first for the same
 * service.
 */
using System.ComponentModel;
using EPiServer.Telemetry;
using EPiServer.Telemetry.Segment;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Segment.Analytics;
using Segment.Analytics.Utilities;

namespace EPiServer.DependencyInjection;

/// <summary>
/// Extension methods for setting up Segment telemetry services in an <see cref="IServiceCollection" />.
/// </summary>
public static class SegmentTelemetryServiceCollectionExtensions
{
    /// <summary>
    /// Adds Segment telemetry services and configuration to the specified <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The <see cref="IServiceCollection" /> to add services to.</param>
    /// <returns>The <see cref="IServiceCollection" /> so that additional calls can be chained.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IServiceCollection AddSegmentTelemetry(this IServiceCollection services) =>
        AddSegmentTelemetryInternal(services, _ => { });

    /// <summary>
    /// Adds Segment telemetry services and configuration to the specified <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The <see cref="IServiceCollection" /> to add services to.</param>
    /// <param name="configureOptions">A delegate to configure the <see cref="SegmentTelemetryOptions" />.</param>
    /// <returns>The <see cref="IServiceCollection" /> so that additional calls can be chained.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IServiceCollection AddSegmentTelemetry(
        this IServiceCollection services,
        Action<SegmentTelemetryOptions> configureOptions) =>
        AddSegmentTelemetryInternal(services, configureOptions);

    /// <summary>
    /// Adds Segment specific Telemetry services and configuration to the specified <see cref="IServiceCollection" />.
    /// </summary>
    /// <param name="services">The <see cref="IServiceCollection" /> to add services to.</param>
    /// <param name="configureOptions">An optional delegate to configure the <see cref="SegmentTelemetryOptions" />.</param>
    /// <returns>The <see cref="IServiceCollection" /> so that additional calls can be chained.</returns>
    private static IServiceCollection AddSegmentTelemetryInternal(
        this IServiceCollection services,
        Action<SegmentTelemetryOptions>? configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);

        // AddOptions makes IOptions<SegmentTelemetryOptions> resolvable even with no delegate.
        // Both public overloads pass a delegate, since the parameterless one passes an empty
        // lambda, so the null branch below is never taken from them.
        services.AddOptions<SegmentTelemetryOptions>();
        if (configureOptions != null)
        {
            services.Configure(configureOptions);
        }
        // Post-configure actions run after every Configure delegate, so an Enabled value set by
        // the caller can still be forced off there.
        services.ConfigureOptions<SegmentTelemetryOptionsPostConfigurer>();

        // TryAddEnumerable skips an identical service and implementation pair, so calling
        // AddSegmentTelemetry twice still yields one geofencing rule. Other ITelemetryEnabledRule
        // implementations can still be added beside it.
        services.TryAddEnumerable(ServiceDescriptor.Transient<ITelemetryEnabledRule, GeoFencingTelemetryEnabledRule>());
        // Each DI scope gets a new Analytics client built from the option values, with in-memory
        // storage. An empty ApiHost or CdnHost is passed as null rather than as an empty string.
        services.TryAddScoped<ITelemetryTracker>(provider =>
        {
            IOptions<SegmentTelemetryOptions> options = provider.GetRequiredService<IOptions<SegmentTelemetryOptions>>();
            IEnumerable<ITelemetryEnabledRule> telemetryEnabledRules = provider.GetServices<ITelemetryEnabledRule>();
            string? writeKey = options.Value.ApplicationKey;
            global::Segment.Analytics.Analytics analytics = new(
                new Configuration(
                    writeKey,
                    options.Value.FlushAt,
                    options.Value.FlushInterval,
                    autoAddSegmentDestination: options.Value.AutoAddSegmentDestination,
                    apiHost: string.IsNullOrEmpty(options.Value.ApiHost) ? null : options.Value.ApiHost,
                    cdnHost: string.IsNullOrEmpty(options.Value.CdnHost) ? null : options.Value.CdnHost,
                    useSynchronizedDispatcher: options.Value.UseSynchronizedDispatcher,
                    storageProvider: new InMemoryStorageProvider()));
            return new SegmentTelemetryTracker(options, analytics, telemetryEnabledRules);
        });

        // Transient, so each resolve reads the options and the rule list again.
        services.TryAddTransient<ITelemetryFrontendConfigurationProvider, SegmentTelemetryFrontendConfigurationProvider>();
        return services;
    }
}
