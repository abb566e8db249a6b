namespace DevInbox.Providers.Rss;

/// <summary>Limits for feed requests and the read state.</summary>
public sealed class RssOptions
{
    /// <summary>Time allowed for one request, headers and body.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>A larger body is refused (5 MiB).</summary>
    public long MaxDownloadBytes { get; init; } = 5L * 1024 * 1024;

    /// <summary>At most this many read marks are kept per feed.</summary>
    public int ReadStateCapPerFeed { get; init; } = 2000;
}
