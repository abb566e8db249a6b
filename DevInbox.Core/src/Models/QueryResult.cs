namespace DevInbox.Core.Models;

/// <summary>
/// Result of dispatching a query across many source providers in parallel.
/// One source's failure does not prevent items from showing up from the others —
/// that failure is recorded in <see cref="Errors"/> and the caller decides how to render it.
/// </summary>
public sealed record QueryResult(
    IReadOnlyList<WorkItem> Items,
    IReadOnlyList<SourceError> Errors)
{
    /// <summary>
    /// Shared instance with no items and no errors. Record equality compares these lists by
    /// reference, so other empty-looking results may not equal it.
    /// </summary>
    public static QueryResult Empty { get; } = new(Array.Empty<WorkItem>(), Array.Empty<SourceError>());
}

public sealed record SourceError(string SourceId, string SourceName, string Message);
