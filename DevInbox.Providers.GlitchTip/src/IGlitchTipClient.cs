/*
 * Declares the GlitchTip calls the provider relies on (organizations, projects, issue listing and
 * lookup, latest event) and a factory that builds a client from options.
 */
namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// Thin abstraction over the GlitchTip API surface.
/// </summary>
public interface IGlitchTipClient
{
    Task<IReadOnlyList<GlitchTipOrganization>> GetOrganizationsAsync(CancellationToken ct);
    Task<IReadOnlyList<GlitchTipProject>> GetProjectsAsync(CancellationToken ct);
    Task<IReadOnlyList<GlitchTipIssue>> ListIssuesAsync(string filter, int max, CancellationToken ct);
    Task<GlitchTipIssue> GetIssueAsync(string issueId, CancellationToken ct);
    Task<GlitchTipEvent> GetLatestEventAsync(string issueId, CancellationToken ct);
}

public interface IGlitchTipClientFactory
{
    /// <summary>
    /// The token arrives as a delegate returning a possibly null string, not as a fixed value.
    /// </summary>
    IGlitchTipClient Create(GlitchTipOptions options, Func<string?> token);
}
