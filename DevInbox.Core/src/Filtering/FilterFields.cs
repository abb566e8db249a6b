namespace DevInbox.Core.Filtering;

/// <summary>
/// Which filter criteria a provider actually evaluates. The host uses this to hide
/// unsupported form fields — the criteria model is shared, so without this flag a
/// criterion would be silently ignored yet look available (a saved filter keeping a
/// value the provider never applies is worse than the field being missing).
/// Integer values may be persisted and must stay stable: add new flags, never renumber.
/// </summary>
[Flags]
public enum FilterFields
{
    /// <summary>
    /// Each flag is a distinct power of two so the flags combine with bitwise OR. The next new flag
    /// takes 128.
    /// </summary>
    None = 0,
    Sources = 1,
    SenderContains = 2,
    SubjectContains = 4,
    Keywords = 8,
    UnreadOnly = 16,
    HasAttachment = 32,
    DateRange = 64,
}

/// <summary>How multiple keywords combine.</summary>
public enum KeywordMode
{
    /// <summary>At least one keyword must match.</summary>
    Any,

    /// <summary>Every keyword must match.</summary>
    All,
}
