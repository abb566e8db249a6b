using System.Text.RegularExpressions;

namespace DevInbox.Core.Tracking;

/// <summary>The threading-relevant headers of one message.</summary>
/// <param name="Key">The mailbox message key — carried through so the caller can join the
/// result back to its messages.</param>
/// <param name="MessageId">The message's own id (MIME `Message-ID`), or NULL when the sender
/// didn't set one.</param>
/// <param name="InReplyTo">The id of the message this one replies to (`In-Reply-To`), or NULL.</param>
/// <param name="References">The ids of earlier messages in the conversation (`References`).</param>
/// <param name="Subject">The message subject as stored (used only as a fallback grouping key
/// when a message names no related message ids).</param>
public sealed record ThreadingInfo(
    string Key,
    string? MessageId,
    string? InReplyTo,
    IReadOnlyList<string> References,
    string Subject);

/// <summary>Computes conversation (thread) ids for a set of messages.</summary>
public static partial class MessageThreading
{
    /// <summary>Assigns every message its thread id — the union-find root node of the group the
    /// message belongs to. Same id → same thread.
    ///
    /// <para>Grouping is a union-find over "these two relate" edges (message↔referenced id via
    /// `InReplyTo`/`References`, plus a subject-equality fallback for messages that name no
    /// related id at all) — not a graph walk, because edges can be added in any order.</para>
    /// </summary>
    public static IReadOnlyDictionary<string, string> AssignThreads(IEnumerable<ThreadingInfo> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);

        // Materialized because the input is enumerated twice.
        var all = messages.ToList();
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);

        string Find(string x)
        {
            // Iterative root-find with path compression.
            var root = x;
            while (parent[root] != root)
            {
                root = parent[root];
            }

            while (parent[x] != root)
            {
                var next = parent[x];
                parent[x] = root;
                x = next;
            }

            return root;
        }

        void Union(string a, string b)
        {
            parent.TryAdd(a, a);
            parent.TryAdd(b, b);
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb)
            {
                // Linking is unranked; the path compression in Find keeps the chains short.
                parent[ra] = rb;
            }
        }

        // Pass 1: a node for every message and a union per related id. Both `References` and
        // `InReplyTo` count; every non-empty one of them is unioned with the message's node.
        // A message naming no related id is unioned with its normalized subject instead.
        foreach (var message in all)
        {
            var node = NodeFor(message);
            // TryAdd because the node may already exist: an earlier message may have referenced
            // this id, or another message may carry the same Message-ID. Either way the two share
            // one node and therefore one thread.
            parent.TryAdd(node, node);

            var anyCandidate = false;
            foreach (var id in message.References.Append(message.InReplyTo ?? string.Empty))
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // Uses the same "mid:" prefix and trimming as NodeFor, so a referenced id lands on
                // the very node of the message that owns it. The prefixes keep ids, keys and
                // subjects from colliding.
                Union(node, "mid:" + id.Trim());
                anyCandidate = true;
            }

            // Only messages with no usable related id join by subject. Replies with headers reach
            // a subject group only through a message that was grouped by subject.
            if (!anyCandidate)
            {
                var normalized = NormalizeSubject(message.Subject);
                // An empty or whitespace subject makes no edge, so a message with no ids and no
                // subject stays in a thread of its own.
                if (normalized.Length > 0)
                {
                    Union(node, "subj:" + normalized);
                }
            }
        }

        // Pass 2: each message's thread id = the root of its own node.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var message in all)
        {
            // The node always exists from pass 1. The thread id is a root node string, which may
            // be a "subj:" node. A duplicate Key keeps the last message's value.
            result[message.Key] = Find(NodeFor(message));
        }

        return result;
    }

    /// <summary>Normalizes a subject for the fallback grouping key — reply/forward prefixes
    /// (`Re:`, `Fw:`, `Fwd:`, `AW:`, `WG:`, `ANTW:`, `SV:`, `VS:`, including a numeric suffix
    /// like `Re[2]:`) stripped repeatedly (so `Re: Re: Fwd: Topic` → `TOPIC`, not just one
    /// layer off), runs of whitespace collapsed to a single space, then uppercased.</summary>
    public static string NormalizeSubject(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        var result = subject.Trim();
        while (true)
        {
            var stripped = ReplyPrefix().Replace(result, string.Empty).Trim();
            // Stops once no prefix matches, e.g. "Re[2]: Fwd:  Big   news" → "Big   news" → "BIG
            // NEWS".
            if (stripped == result)
            {
                break;
            }

            result = stripped;
        }

        return WhiteSpace().Replace(result, " ").ToUpperInvariant();
    }

    /// <summary>The union-find node id for a message: its own trimmed Message-ID when it has
    /// one, else a node built from its key.</summary>
    private static string NodeFor(ThreadingInfo message) =>
        !string.IsNullOrWhiteSpace(message.MessageId)
            ? "mid:" + message.MessageId.Trim()
            : "key:" + message.Key;

    // Covers the common `Re:`/`Fw:`/`Fwd:`/`AW:`/`WG:`/`ANTW:`/`SV:`/`VS:` variants.
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^(re|aw|fw|fwd|wg|antw|sv|vs)(\[\d+\])?\s*:\s*",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase,
        1000)]
    private static partial System.Text.RegularExpressions.Regex ReplyPrefix();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex WhiteSpace();

}
