using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DevInbox.Providers.GlitchTip;

/// <summary>GlitchTip project summary.</summary>
public sealed class GlitchTipProject
{
    /// <summary>
    /// Ids are held as strings whatever JSON kind the converter accepts, so callers compare and
    /// escape them as text.
    /// </summary>
    [JsonConverter(typeof(StringOrNumberConverter))]
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Platform { get; set; }
}

/// <summary>GlitchTip organization: every panel of a connection is scoped by its slug.</summary>
public sealed class GlitchTipOrganization
{
    [JsonConverter(typeof(StringOrNumberConverter))]
    public string Id { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>The group-level view GlitchTip's UI renders: a fingerprint-grouped issue.</summary>
public sealed class GlitchTipIssue
{
    [JsonConverter(typeof(StringOrNumberConverter))]
    public string Id { get; set; } = string.Empty;
    /// <summary>The `#42`-style short id.</summary>
    public string? ShortId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Culprit { get; set; }
    public string? Level { get; set; }
    /// <summary>"unresolved" | "resolved" | "ignored".</summary>
    public string? Status { get; set; }
    public string? Type { get; set; }
    public long Count { get; set; }
    public long UserCount { get; set; }
    public DateTimeOffset? FirstSeen { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public string? Permalink { get; set; }
    public string? Platform { get; set; }
    public GlitchTipProject? Project { get; set; }
    /// <summary>The group's canonical `metadata` (type/value of the first exception). Absent on other issue kinds.</summary>
    public GlitchTipIssueMetadata? Metadata { get; set; }
}

/// <summary>Group `metadata` — GlitchTip's pre-flattened `{type, value}` description of an issue.</summary>
public sealed class GlitchTipIssueMetadata
{
    public string? Type { get; set; }
    public string? Value { get; set; }
    public string? Filename { get; set; }
    public string? Function { get; set; }
}

/// <summary>
/// One occurrence (GlitchTip calls it an "event"): `exception.values[].stacktrace`,
/// `request`, `message`, `breadcrumbs`, `environment`, `release`, `user`, `tags`.
/// </summary>
public sealed class GlitchTipEvent
{
    public string? EventId { get; set; }
    public DateTimeOffset? DateCreated { get; set; }
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Platform { get; set; }

    /// <summary>Raw Sentry tags — `[{key, value}]` or `[[key, value]]`.</summary>
    public List<JsonElement> Tags { get; set; } = [];

    /// <summary>This occurrence's tags decoded to (key, value) pairs, in order.</summary>
    public IEnumerable<(string Key, string Value)> TagPairs()
    {
        foreach (var t in Tags)
        {
            // Two tag shapes are accepted: `{key, value}` objects and exactly two-element arrays.
            // Any other shape decodes to nulls and is skipped.
            var pair = t.ValueKind switch
            {
                JsonValueKind.Object => (key: Text(t, "key"), value: Text(t, "value")),
                JsonValueKind.Array when t.GetArrayLength() == 2 => (key: Text(t[0]), value: Text(t[1])),
                _ => ((string?)null, (string?)null),
            };
            // Pairs with a missing or empty key or a null value are dropped, but an empty value is
            // kept. `["env","prod"]` gives ("env","prod"), while `{"key":"","value":"x"}` is
            // dropped.
            if (pair.Item1 is { Length: > 0 } key && pair.Item2 is not null) yield return (key, pair.Item2);
        }
    }

    /// <summary>The value of the tag with this key on this occurrence (case-insensitive), if any.</summary>
    public string? Tag(string key) => TagPairs().Where(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)).Select(t => t.Value).FirstOrDefault();

    /// <summary>
    /// A missing property gives null, so the whole pair is skipped rather than half-filled.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) ? Text(value) : null;

    /// <summary>
    /// Non-string scalars keep their JSON text, so the number 42 becomes "42". Objects and arrays
    /// become their raw JSON.
    /// </summary>
    private static string? Text(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => element.ToString(),
    };

    /// <summary>Structured payloads — exception / request / message / breadcrumbs. Tolerates absent entries.</summary>
    public List<GlitchTipEntry> Entries { get; set; } = [];
}

/// <summary>One structured entry of an event (`{type, data}`). `data` is decoded lazily per <see cref="Type"/>.</summary>
public sealed class GlitchTipEntry
{
    /// <summary>"exception" | "request" | "message" | "breadcrumbs" | …</summary>
    public string? Type { get; set; }
    /// <summary>
    /// This stays a raw element until asked for. An entry with no `data` leaves the default
    /// Undefined kind, which `DataAs` treats as absent.
    /// </summary>
    public JsonElement Data { get; set; }

    /// <summary>The entry's data decoded as <typeparamref name="T"/>, or null when absent/undecodable.</summary>
    public T? DataAs<T>() where T : class =>
        Data.ValueKind == JsonValueKind.Object
            ? DecodeOrNull<T>(Data)
            : null;

    /// <summary>
    /// Only `JsonException` is swallowed, so one malformed entry yields null instead of failing the
    /// whole event. Other exceptions still propagate.
    /// </summary>
    private static T? DecodeOrNull<T>(in JsonElement d) where T : class
    {
        // The client's shared serializer options are used, so nested payloads decode with the same
        // settings as the rest of the response.
        try { return d.Deserialize<T>(GlitchTipClient.Json); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// Exception entry data — what `DataAs&lt;GlitchTipExceptionData&gt;()` reads off a `type == "exception"` entry.
/// </summary>
public sealed class GlitchTipExceptionData
{
    public List<GlitchTipExceptionValue> Values { get; set; } = [];
}

/// <summary>One exception in the chain.</summary>
public sealed class GlitchTipExceptionValue
{
    public string? Type { get; set; }
    public string? Value { get; set; }
    public string? Module { get; set; }
    public GlitchTipStacktrace? Stacktrace { get; set; }
}

/// <summary>The `stacktrace` of one exception — its `frames`.</summary>
public sealed class GlitchTipStacktrace
{
    public List<GlitchTipFrame> Frames { get; set; } = [];
}

/// <summary>One stack frame.</summary>
public sealed class GlitchTipFrame
{
    public string? Filename { get; set; }
    public string? AbsPath { get; set; }
    public string? Module { get; set; }
    public string? Function { get; set; }
    public int? LineNo { get; set; }
    /// <summary>
    /// Null means the frame did not report it, which is distinct from false.
    /// </summary>
    public bool? InApp { get; set; }
    /// <summary>Source context as `[lineno, line]` pairs.</summary>
    public List<JsonElement>? Context { get; set; }
}

/// <summary>Message entry data — `{formatted, message}`.</summary>
public sealed class GlitchTipMessageData
{
    public string? Formatted { get; set; }
    public string? Message { get; set; }
}

/// <summary>Request entry data — `{url, method}`.</summary>
public sealed class GlitchTipRequestData
{
    public string? Url { get; set; }
    public string? Method { get; set; }
}

/// <summary>Breadcrumbs entry data.</summary>
public sealed class GlitchTipBreadcrumbData
{
    public List<GlitchTipBreadcrumb> Values { get; set; } = [];
}

/// <summary>One breadcrumb.</summary>
public sealed class GlitchTipBreadcrumb
{
    public DateTimeOffset? Timestamp { get; set; }
    public string? Category { get; set; }
    public string? Level { get; set; }
    public string? Message { get; set; }
}
