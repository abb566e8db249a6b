using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Providers.Jira;

/// <summary>Builds a client from instance options.</summary>
public interface IJiraClientFactory
{
    /// <summary>
    /// The secret arrives as a delegate rather than a fixed string.
    /// </summary>
    IJiraClient Create(JiraOptions options, Func<string?> secret);
}
