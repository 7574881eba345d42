namespace EPiServer.Telemetry;

/// <summary>
/// Options for identifying a user.
/// </summary>
public class TelemetryIdentificationOptions
{
    /// <summary>
    /// Gets or sets the id of the user.
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    /// Gets or sets the email of the user.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Gets or sets the first name of the user.
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Gets or sets the last name of the user.
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Gets or sets the traits sent with the user.
    /// </summary>
    public IDictionary<string, object> Traits { get; set; } = new Dictionary<string, object>();
}
