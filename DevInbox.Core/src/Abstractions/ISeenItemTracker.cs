using DevInbox.Core.Models;

namespace DevInbox.Core.Abstractions;

/// <summary>
/// How an item compares to what was last seen. Changed is kept apart from New because the
/// two need different treatment everywhere: a changed item is not an arrival and must not be
/// counted, announced or phrased as "new".
/// </summary>
public enum NewState
{
    /// <summary>Seen with the same value; nothing to report.</summary>
    None,

    /// <summary>Not seen before — an actual arrival.</summary>
    New,

    /// <summary>Seen before, but its value moved on.</summary>
    Changed,
}

/// <summary>Per-panel identity and value memory.
/// <para>
/// Because values are per-panel, two panels subscribing to the same source each hold their
/// own values for the same item id and can disagree.
/// </para></summary>
public interface ISeenItemTracker
{
    /// <summary>Whether seen data exists for this panel (cold start -> baseline, no alert).</summary>
    bool HasBaseline(string panelId);

    /// <summary>Per panel: the same item id can exist in two subscriptions.</summary>
    bool IsNew(string panelId, WorkItem item);

    /// <summary>Classifies the item against the panel's seen data. Enum rather than a bool
    /// pair, because this is what lets "changed" exist without being counted as an arrival.</summary>
    NewState Classify(string panelId, WorkItem item);

    /// <summary>Records items as seen (e.g. after a successful refresh).</summary>
    void MarkSeen(string panelId, IEnumerable<WorkItem> items);

    /// <summary>Panel removed -> drop its seen set and values together; stale entries
    /// for old sources would linger forever.</summary>
    void Forget(string panelId);

    /// <summary>
    /// Persists the seen data. It takes no panel id, so one call writes the changes from MarkSeen
    /// and Forget for every panel.
    /// </summary>
    void Save();
}
