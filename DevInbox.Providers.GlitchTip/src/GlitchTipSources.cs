namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// Stateless query/URL builders for the GlitchTip adapter — kept apart from
/// <see cref="GlitchTipClient"/> so they can be used with no HttpClient. Pure string construction, no I/O.
/// </summary>
public static class GlitchTipSources
{
    /// <summary>
    /// The `GET …/issues/?{query}` query string for one board source: its project ids, the unresolved
    /// toggle, a free `query` clause, and — when the board sets one — the environment filter.
    /// </summary>
    public static string Issues(IEnumerable<string> projectIds, bool unresolvedOnly, string? search, string? environment)
    {
        ArgumentNullException.ThrowIfNull(projectIds);

        // Blank ids are skipped and exact duplicates are removed. Each id becomes its own
        // `project=` parameter.
        var parts = projectIds
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .Select(p => "project=" + Uri.EscapeDataString(p.Trim()))
            .ToList();

        // The unresolved filter and the search text share one space-joined `query` value. With
        // both set, "level:error" gives `query=is%3Aunresolved%20level%3Aerror`.
        var query = string.Join(' ', new[]
        {
            unresolvedOnly ? "is:unresolved" : null,
            search?.Trim(),
        }.Where(static s => !string.IsNullOrEmpty(s)));
        if (query.Length > 0) parts.Add("query=" + Uri.EscapeDataString(query));

        if (!string.IsNullOrWhiteSpace(environment))
            parts.Add("environment=" + Uri.EscapeDataString(environment.Trim()));

        // With no ids, filters or environment, this returns an empty string.
        return string.Join('&', parts);
    }
}
