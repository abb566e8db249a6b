namespace DevInbox.Core.Filtering;

/// <summary>Which filter fields the popup shows for a page, and what its source list is called.</summary>
public sealed record FilterSchema(FilterFields Fields, string SourcesLabel)
{
    /// <summary>True when every flag in <paramref name="field"/> is shown.</summary>
    public bool Supports(FilterFields field) => (Fields & field) == field;

    /// <summary>Mail's <c>Sources</c> are its folders.</summary>
    public static FilterSchema Mail { get; } = new(
        FilterFields.Sources | FilterFields.SenderContains | FilterFields.SubjectContains |
        FilterFields.UnreadOnly | FilterFields.HasAttachment | FilterFields.DateRange,
        "Folders");

    // Sources, not Keywords alone: a feed page can hold more than one feed.
    public static FilterSchema Feed { get; } = new(FilterFields.Sources | FilterFields.Keywords | FilterFields.UnreadOnly | FilterFields.DateRange, "Feeds");
    /// <summary>
    /// There is no Sources flag here, so Supports(FilterFields.Sources) is false for tickets even
    /// though a sources label is given.
    /// </summary>
    public static FilterSchema Ticket { get; } = new(FilterFields.Keywords | FilterFields.UnreadOnly | FilterFields.DateRange, "Sources");
    /// <summary>
    /// Calendar has no UnreadOnly or DateRange. Any mask that includes either of them fails
    /// Supports, because every requested flag must be present.
    /// </summary>
    public static FilterSchema Calendar { get; } = new(FilterFields.Sources | FilterFields.Keywords, "Calendars");
    /// <summary>
    /// Keywords is the only field, so Supports is true only for Keywords or an empty mask.
    /// </summary>
    public static FilterSchema Bookmark { get; } = new(FilterFields.Keywords, "Sources");

    /// <summary>
    /// Quotes: symbols are the sources (instruments), keywords filter by name — the universe is
    /// what *you* put on your page, so the filter picks among yours rather than the market's.
    /// </summary>
    public static FilterSchema Quote { get; } = new(FilterFields.Sources | FilterFields.Keywords, "Symbols");

    /// <summary>Sources, keywords, unread and date range, with the sources labelled Folders.</summary>
    public static FilterSchema Folder { get; } = new(
        FilterFields.Sources | FilterFields.Keywords | FilterFields.UnreadOnly | FilterFields.DateRange,
        "Folders");
}
