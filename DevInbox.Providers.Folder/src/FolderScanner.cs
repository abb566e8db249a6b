namespace DevInbox.Providers.Folder;

using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Walks a root on demand. Hidden and system entries are skipped, inaccessible ones are
/// ignored, temporaries are filtered, the files examined are capped and the walk can be
/// cancelled. Patterns are case-insensitive, and ';' or ',' separates alternatives.
/// </summary>
internal static class FolderScanner
{
    /// <summary>
    /// Bound on the files a single scan may examine. Past it the scan stops and reports
    /// itself as truncated.
    /// </summary>
    public const int MaxScannedFiles = 100_000;

    /// <summary>
    /// Splits a filter on ';' or ',' into trimmed, non-empty patterns.
    /// </summary>
    public static IReadOnlyList<string> ParsePatterns(string? pattern) =>
        [.. (pattern ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>
    /// Whether a file name passes the skip filter and the patterns. Applied by the scan and by
    /// the watcher's events.
    /// </summary>
    public static bool IsListed(string fileName, IReadOnlyList<string> patterns)
    {
        // The "~$" prefix is matched with case. The skipped names and suffixes ignore case.
        if (fileName.StartsWith("~$", StringComparison.Ordinal)
            || SkippedNames.Contains(fileName)
            || SkippedSuffixes.Any(s => fileName.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // No patterns means every file that gets past the skip filter is listed.
        return patterns.Count == 0
            || patterns.Any(p => FileSystemName.MatchesSimpleExpression(p.AsSpan(), fileName.AsSpan(), ignoreCase: true));
    }

    /// <summary>
    /// Enumerates the files under <paramref name="root"/>, examining at most
    /// <see cref="MaxScannedFiles"/> of them. Keeps the newest <paramref name="max"/> matches,
    /// newest first.
    /// </summary>
    public static ScanResult Scan(
        string sourceId,
        string root,
        bool recursive,
        IReadOnlyList<string> patterns,
        int max,
        CancellationToken ct)
    {
        DirectoryInfo dir = new(root);

        // A missing root throws rather than yielding an empty result.
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException();
        }

        EnumerationOptions options = new()
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false
        };

        // A min-heap on arrival, bounded by max. Its top is the oldest match kept, and a newer
        // match replaces it. There is no candidate list and no sort of the whole.
        PriorityQueue<FileEntry, DateTimeOffset> heap = new();
        int examined = 0;
        bool truncated = false;

        foreach (FileInfo file in dir.EnumerateFiles("*", options))
        {
            ct.ThrowIfCancellationRequested();

            // Every enumerated file counts, matched or not. The 100,001st file sets truncated, so
            // truncated means at least one file went unexamined.
            if (++examined > MaxScannedFiles)
            {
                truncated = true;
                break;
            }

            if (!IsListed(file.Name, patterns))
            {
                continue;
            }

            // Ids rest on the path relative to the root, so they do not depend on where the root
            // itself sits.
            string relative = Path.GetRelativePath(dir.FullName, file.FullName);
            FileEntry entry = new(
                IdFor(sourceId, relative), file.FullName, relative, file.Length,
                new DateTimeOffset(file.CreationTimeUtc, TimeSpan.Zero),
                new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero));

            // With max at zero or below nothing is ever kept. This branch never runs, and the peek
            // on an empty heap fails.
            if (heap.Count < max)
            {
                heap.Enqueue(entry, entry.Arrived);
            }
            else if (heap.TryPeek(out FileEntry? oldest, out DateTimeOffset oldestAt)
                     && entry.Arrived > oldestAt)
            {
                // Only a strictly newer entry gets here, so on a tie the entry enumerated first
                // stays. EnqueueDequeue pushes and then pops the minimum, which is the old top, so
                // the count stays at max.
                heap.EnqueueDequeue(entry, entry.Arrived);
            }
        }

        List<FileEntry> kept = new(heap.Count);
        while (heap.TryDequeue(out FileEntry? item, out _))
        {
            kept.Add(item);
        }

        // The heap yields the oldest first; the agenda wants the newest first.
        kept.Reverse();

        return new ScanResult(kept, truncated);
    }

    /// <summary>
    /// provider:hash(relative path, case-insensitive). It is stable for the same relative path
    /// and never exposes the path itself. 128 bits is ample for the files a folder holds.
    /// </summary>
    internal static string IdFor(string sourceId, string relativePath)
    {
        // Upper-casing first makes "Docs/a.txt" and "DOCS/A.TXT" hash alike.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(relativePath.ToUpperInvariant()));

        // Only the first 16 of the 32 SHA-256 bytes are kept, which gives 32 hex digits after the
        // colon.
        return sourceId + ":" + Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    private static readonly string[] SkippedSuffixes = [".crdownload", ".part", ".partial", ".download", ".tmp"];

    private static readonly HashSet<string> SkippedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini",
        "thumbs.db"
    };
}
