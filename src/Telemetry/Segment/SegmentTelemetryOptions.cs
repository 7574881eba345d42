namespace EPiServer.Telemetry.Segment;

/// <summary>
/// Configuration settings for Segment telemetry integration.
/// </summary>
public class SegmentTelemetryOptions
{
    /// <summary>
    /// Represents the name of the product as represented in Segment.
    /// </summary>
    public string ProductName { get; } = "Orchestrate";

    /// <summary>
    /// Gets or sets the application key used to authenticate with the Segment API.
    /// </summary>
    public string? ApplicationKey { get; set; }

    /// <summary>
    /// Represents the product type as represented in Segment.
    /// </summary>
    public string ProductType { get; set; } = "PaaS";

    /// <summary>
    /// Represents the sub product name as represented in Segment.
    /// </summary>
    public string SubProductName { get; set; } = "Content Management PaaS";

    /// <summary>
    /// Gets or sets the geo fence region used to determine if the telemetry is enabled.
    /// </summary>
    public string GeoFenceRegion { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Segment master customer id. Represents the SiteId on CMP.
    /// </summary>
    public string MasterCustomerId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Segment instance name. Represents the FriendlyName on CMP.
    /// </summary>
    public string InstanceName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the segment environment id. Represents the Environment Key on CMP.
    /// </summary>
    public string EnvironmentId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Segment organization id. Represents the Organization Key on CMP.
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the organization name. Represents the Customer Name on CMP.
    /// </summary>
    public string OrganizationName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the URL for the CDN accessed by the front-end script.
    /// </summary>
    public string? CdnHost { get; set; }

    /// <summary>
    /// Gets or sets the API host address used for sending telemetry data.
    /// </summary>
    public string? ApiHost { get; set; }

    /// <summary>
    /// Gets or sets the interval at which batches are flushed to Segment.
    /// </summary>
    public int FlushInterval { get; set; } = 30;

    /// <summary>
    /// Gets or sets the number of events that triggers Segment to flush its current batch.
    /// This determines the maximum size of a batch sent to Segment.
    /// </summary>
    public int FlushAt { get; set; } = 20;

    /// <summary>
    /// Gets or sets a value indicating whether telemetry data collection is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether to automatically add Segment as a destination.
    /// If set to <c>true</c>, events will be sent to Segment automatically. Otherwise, events
    /// are queued but not processed after a certain point until manually added.
    ///
    /// The added destination remains in effect for future analytics instances, shared across the app.
    /// It does not automatically remove based on the analytics instance, once a destination is added,
    /// and events are queued after that, they will always be sent to that destination.
    /// The user has to remove the destination to stop sending events.
    /// Adding a Segment destination through the Segment library requires a CDN host url being available.
    /// </summary>
    public bool AutoAddSegmentDestination { get; set; } = true;

    /// <summary>
    /// Determine if the <see cref="Analytics" /> client should use a synchronized dispatch method.
    /// If true, the client will wait for the event to be sent before returning.
    /// </summary>
    public bool UseSynchronizedDispatcher { get; set; }
}
