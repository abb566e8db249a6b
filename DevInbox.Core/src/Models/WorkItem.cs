namespace DevInbox.Core.Models;

/// <summary>
/// The one unified row the whole app renders.
/// <para/>
/// Provider-specific fields (MR iid, calendar location, list name…) live
/// in <see cref="Badges"/> and <see cref="Preview"/> — never as typed properties, so adding a
/// sixth provider doesn't touch this type.
/// </summary>
public sealed record WorkItem(
    string ProviderId,
    string SourceId,
    string Id,
    string Title,
    DateTimeOffset Timestamp,
    string? Author,
    string? Url,
    bool IsRead,
    IReadOnlyList<Badge> Badges)
{
    /// <summary>
    /// The value marked seen — what the "new" label and unread dot look back at. Almost always
    /// equal to <see cref="Id"/> (a message, a conversation, a guid); overridden where the
    /// identity differs from what actually changes. An MR pipeline's unread is keyed on
    /// <c>(iid, sha)</c> so a new pipeline on the same MR is new — hence the <c>::</c> form.
    /// </summary>
    public string SeenKey
    {
        // The `??` means an init of null also falls back to Id, so SeenKey is never null while Id
        // isn't.
        get => _seenKey ?? Id;
        init => _seenKey = value;
    }
    /// <summary>
    /// Stays null unless the init accessor runs with a value; the getter above covers that case.
    /// </summary>
    private readonly string? _seenKey;

    /// <summary>Last-modified time, where the provider has one. Shown only if it differs.</summary>
    public DateTimeOffset? Updated { get; init; }

    /// <summary>
    /// End time of a span — calendar events are the only current case. Null for everything else,
    /// and for any event the source didn't state an end for (an open-ended meeting, a bare
    /// holiday date), so consumers fall back to the start time rather than guessing a duration.
    /// </summary>
    public DateTimeOffset? End { get; init; }

    /// <summary>
    /// The event runs on its calendar dates, not instants. Drives how the row renders the span:
    /// a single-day event shows no time at all rather than clock times that would depend on the
    /// machine's zone.
    /// </summary>
    public bool IsAllDay { get; init; }

    /// <summary>
    /// Due date — tickets only, and only where the source has the standard field. Consumers show
    /// it only when it differs from <see cref="Timestamp"/>.
    /// </summary>
    public DateTimeOffset? Due { get; init; }

    /// <summary>
    /// The due instant is a bare calendar day — a date-only value, resolved as UTC so the
    /// instant is stable across machines. Drives the row: it renders as a date, and the overdue
    /// test compares dates rather than instants.
    /// </summary>
    public bool IsDueAllDay { get; init; }

    /// <summary>
    /// The due date as a calendar day *in the caller's zone* — the only day that means anything
    /// to a status filter or the overdue test. <see cref="Due"/> is an instant, and for an
    /// all-day due date it is the resolved UTC value of a date-only input; converting that into
    /// a zone west of UTC would land a day early, so its own date is taken instead. Null when
    /// there's no due date.
    /// </summary>
    public DateOnly? DueDateIn(TimeZoneInfo zone)
    {
        // The zone is checked before Due, so a null zone throws even on a row with no due date.
        ArgumentNullException.ThrowIfNull(zone);
        if (Due is not { } due) return null;
        // An all-day due is midnight at offset zero, and its own DateTime is that calendar day.
        // Converting it would shift the day: into a -05:00 zone it becomes 19:00 the evening
        // before. A timed due is converted first instead: 23:30 at UTC in a +02:00 zone is 01:30,
        // which is the next day.
        var local = IsDueAllDay ? due.DateTime : TimeZoneInfo.ConvertTime(due, zone).DateTime;
        // Only the date survives; the time of day is dropped.
        return DateOnly.FromDateTime(local);
    }

    /// <summary>
    /// The instant an all-day source date means — midnight at offset zero. Every reader uses
    /// this mapping, because the default one depends on the machine's zone;
    /// <see cref="DueDateIn"/> reads it back.
    /// </summary>
    public static DateTimeOffset AllDayDue(DateOnly date)
        => new(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

    /// <summary>Plain-text dim subtitle line. Optional — many providers leave it empty.</summary>
    public string? Preview { get; init; }

    /// <summary>
    /// The source's own display name, for when more than one source shows at once: account name on
    /// mail, feed name on feed, calendar name on calendar. Empty when there's only one source.
    /// </summary>
    public string? SourceName { get; init; }

    /// <summary>
    /// Has attachments — mail only, and only where the account's transport reports it (the
    /// <c>hasAttachments</c> field). False when unknown.
    /// </summary>
    public bool HasAttachments { get; init; }

    /// <summary>
    /// Extra lowercase text the <c>MatchesText</c> filter also searches — mail's recipients and
    /// category names, so searching matches who a message is <i>to</i>, not just who it's from.
    /// Lowercase, space-joined, and deliberately not displayed anywhere.
    /// </summary>
    public string? SearchText { get; init; }

    /// <summary>
    /// Folder path to this item, least-specific segment first (Inbox / Projects / Open) — what the
    /// <c>MatchesText</c> filter matches in full, and what a row shows as an inline title prefix
    /// during search when ≥ 2 segments. Empty where the source is flat (feeds, ticket
    /// sources, projects).
    /// </summary>
    public IReadOnlyList<string> Folder { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Market-quote data, quotes page only — the one column the quotes grid projects. Null
    /// everywhere else.
    /// </summary>
    public QuoteInfo? Quote { get; init; }
}
