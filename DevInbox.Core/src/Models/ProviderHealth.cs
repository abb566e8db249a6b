namespace DevInbox.Core.Models;

/// <summary>Per-source connectivity / configuration health, surfaced in the UI.</summary>
public sealed record ProviderHealth(HealthStatus Status, string? Message = null)
{
    /// <summary>
    /// Shared instance for the Ok status, with Message left null.
    /// </summary>
    public static ProviderHealth Ok { get; } = new(HealthStatus.Ok);
}
