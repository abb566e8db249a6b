using DevInbox.Core.Filtering;
using DevInbox.Core.Models;

namespace DevInbox.Core.Abstractions;

/// <summary>A source of work items shown in panels. Optional behavior is offered through
/// the capability interfaces.</summary>
public interface ISourceProvider
{
    string Id { get; }

    string DisplayName { get; }

    ProviderKind Kind { get; }

    /// <summary>
    /// Tells the host which filter fields this provider evaluates, so it can hide the rest.
    /// </summary>
    FilterSchema FilterSchema { get; }

    /// <summary>
    /// Receives the panel's whole filter. FilterDefinition.Matches lets each provider apply it
    /// identically, whatever the upstream API supports.
    /// </summary>
    Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct);

    Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct = default);

    Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct);
}
