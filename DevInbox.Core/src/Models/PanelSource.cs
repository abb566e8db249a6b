/*
 * Configures a panel's provider, sources, item cap (default 200) and optional look-ahead.
 */
namespace DevInbox.Core.Models;

public sealed record PanelSource(string PanelId, string ProviderId, IReadOnlyList<SourceRef> Sources, int MaxItems = 200)
{
    public TimeSpan? LookAhead { get; init; }
}
