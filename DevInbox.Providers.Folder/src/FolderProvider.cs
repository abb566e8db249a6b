using System.Collections.Concurrent;
using System.Text;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Folder;

/// <summary>
/// File-source provider: each source == a directory, each file == a work
/// item.
/// </summary>
public sealed class FolderProvider : ISourceProvider, IReadStateSource, ILocalFileSource, IChangeNotifier, IPanelResources, IDisposable
{
    public const string ProviderId = "folder";

    /// <summary>Cap on how much of a text file goes into the preview.</summary>
    internal const int MaxPreviewChars = 64 * 1024;

    /// <summary>
    /// Extensions shown as text. Matched case-insensitively; anything else
    /// gets no preview and is opened with its default program.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml",
        ".ini", ".cfg", ".conf", ".config", ".properties", ".sql", ".ps1", ".psm1",
        ".bat", ".cmd", ".sh", ".cs", ".js", ".ts", ".py", ".java", ".html",
        ".htm", ".css",
    };

    private readonly FolderReadStore _readState;
    private readonly FolderWatchers _watchers;
    private readonly ILogger<FolderProvider> _logger;

    /// <summary>
    /// The last successful scan per source id, keyed by file id. Find and MarkAllAsReadAsync see
    /// only what this holds, so they find nothing before the first query, and a failed scan leaves
    /// the previous listing in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, FileEntry>> _listings =
        new(StringComparer.Ordinal);

    public FolderProvider(FolderReadStore readState, TimeProvider time, ILogger<FolderProvider> logger)
    {
        _readState = readState;
        _logger = logger;
        _watchers = new FolderWatchers(time, logger);
        // Each watcher change is passed on as SourcesChanged for that panel id; nothing is
        // rescanned here.
        _watchers.Changed += panelId => SourcesChanged?.Invoke(this, new SourceChangedEventArgs(panelId));
    }

    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    public string Id => ProviderId;

    public string DisplayName => UiText.Pick("Ordner", "Folders");

    public ProviderKind Kind => ProviderKind.File;

    public FilterSchema FilterSchema => FilterSchema.Folder;

    internal FolderWatchers Watchers => _watchers;

    public async Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Watchers follow the source list as it is passed on each query, before any scan runs.
        _watchers.Sync(source.PanelId, source.Sources);
        // The folder badge is added only when a panel merges several folders; with one folder it
        // would repeat on every item.
        var showSourceBadge = source.Sources.Count > 1;

        // Folder is path based, not query based: the scan IS the query; the
        // filter is not applied here.
        var scans = await Task.WhenAll(source.Sources.Select(
            s => Task.Run(() => Load(s, source.MaxItems, ct), ct))).ConfigureAwait(false);

        // Each folder is scanned on the thread pool with the full MaxItems as its own limit, so
        // the merged list can hold up to Sources.Count × MaxItems items before the cut below.
        // Exceptions that Load does not catch, such as cancellation, fail the whole query.
        var items = new List<WorkItem>();
        var errors = new List<SourceError>();
        foreach (var (folder, files, error) in scans)
        {
            // A folder can report an error and still contribute files: truncation comes back as an
            // error note alongside the partial listing.
            if (error is not null)
            {
                errors.Add(new SourceError(folder.Id, folder.Name, error));
            }

            items.AddRange(files.Select(f => ToWorkItem(f, folder, showSourceBadge)));
        }

        var all = new List<WorkItem>();
        // The sort runs across all folders before the cut, so the newest MaxItems are kept
        // whichever folder they came from.
        all.AddRange(items.OrderByDescending(i => i.Timestamp).Take(source.MaxItems));
        return new QueryResult(all, errors);
    }

    private (SourceRef Folder, IReadOnlyList<FileEntry> Files, string? Error) Load(
        SourceRef folder,
        int max,
        CancellationToken ct)
    {
        try
        {
            var patterns = FolderScanner.ParsePatterns(folder.Pattern);
            var result = FolderScanner.Scan(
                folder.Id,
                folder.Address,
                folder.Recursive,
                patterns,
                max,
                ct);
            // The listing is replaced wholesale, so files that are gone from disk drop out of Find
            // after the next successful scan.
            _listings[folder.Id] = result.Files.ToDictionary(f => f.Id, StringComparer.Ordinal);
            var note = result.Truncated
                ? UiText.Pick($"Mehr als {FolderScanner.MaxScannedFiles:N0} Dateien: nur ein Teil wurde durchsucht.", $"More than {FolderScanner.MaxScannedFiles:N0} files: only part of the folder was searched.")
                : null;
            return (folder, result.Files, note);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            // Only the exception type is logged, not its message.
            _logger.LogWarning("Folder {FolderId} could not be read: {Error}", folder.Id, ex.GetType().Name);
            // DirectoryNotFoundException is an IOException, so it must come before the default
            // arm. Other IO errors show their own message.
            var msg = ex switch
            {
                DirectoryNotFoundException => UiText.Pick("Ordner nicht gefunden oder nicht erreichbar.", "Folder not found or not reachable."),
                UnauthorizedAccessException or System.Security.SecurityException => UiText.Pick("Kein Zugriff auf den Ordner.", "Access to the folder denied."),
                ArgumentException => UiText.Pick("Ungültiger Ordnerpfad.", "Invalid folder path."),
                _ => ex.Message,
            };
            return (folder, [], msg);
        }
    }

    public async Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        var file = Find(item);
        if (file is null)
        {
            // The item is no longer in the last listing, so it gets an empty detail instead of an
            // exception.
            return new ItemDetail(item, [], null, string.Empty);
        }

        var info = new FileInfo(file.FullPath);
        // The file was deleted since the scan. The path is still shown so the user can see where
        // it was.
        if (!info.Exists)
        {
            return new ItemDetail(item, [new DetailField("Path", file.FullPath)], null,
                UiText.Pick("Die Datei existiert nicht mehr.", "The file no longer exists."));
        }

        var fields = new List<DetailField>();
        if (item.SourceName is not null)
        {
            fields.Add(new DetailField("Folder", item.SourceName));
        }

        fields.Add(new DetailField("Path", info.FullName));
        fields.Add(new DetailField("Size", FormatSize(info.Length)));
        fields.Add(DetailField.ForDate("Created", new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero)));
        fields.Add(DetailField.ForDate("Modified", new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));

        // Null covers non-text extensions, NUL content and unreadable files alike, and all of them
        // get the same hint.
        var content = await ReadPreviewAsync(info, ct).ConfigureAwait(false)
            ?? UiText.Pick("Keine Vorschau für diesen Dateityp. „Datei öffnen“ öffnet sie mit dem Standardprogramm.", "No preview for this file type. \"Open file\" opens it with its default program.");

        return new ItemDetail(item, fields, null, content);
    }

    /// <summary>
    /// Text content, read shared (the writer may still own the file — a
    /// journal being appended to must still preview). Binary content gets no
    /// preview rather than an attempt to render mojibake.
    /// </summary>
    internal async Task<string?> ReadPreviewAsync(FileInfo file, CancellationToken ct)
    {
        if (!TextExtensions.Contains(file.Extension))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(
                file.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                useAsync: true);
            // The reader uses UTF-8 unless a byte order mark says otherwise.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            // One extra char shows whether the file goes on past the cap, without a second read.
            // With the 65,536 cap, a read of 65,537 keeps the first 65,536 chars and appends "…".
            var buffer = new char[MaxPreviewChars + 1];
            var read = await reader.ReadBlockAsync(buffer, ct).ConfigureAwait(false);
            var text = new string(buffer, 0, Math.Min(read, MaxPreviewChars));

            // NUL bytes mean this is not really text, whatever the extension says.
            if (text.Contains('\0', StringComparison.Ordinal))
            {
                // The NUL check covers only the first MaxPreviewChars characters.
                return null;
            }

            return read > MaxPreviewChars ? text + Environment.NewLine + "…" : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become "no preview"; cancellation and other exceptions
            // propagate.
            _logger.LogInformation("Preview could not be read: {Error}", ex.GetType().Name);
            return null;
        }
    }

    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
        => Task.FromResult(ProviderHealth.Ok);

    /// <summary>Per ITEM.</summary>
    public Task MarkAsReadAsync(WorkItem item, bool read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Read state is keyed by file id alone, not by panel or source.
        _readState.SetRead(new[] { item.Id }, read);
        return Task.CompletedTask;
    }

    public Task MarkAllAsReadAsync(PanelSource source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Everything currently listed. Files that arrive afterwards are new
        // by definition — they appeared since the mark-all.
        var ids = source.Sources
            .SelectMany(s => _listings.TryGetValue(s.Id, out var listed) ? listed.Keys : Enumerable.Empty<string>())
            .ToList();
        // This uses the listing from the last query, not a fresh scan, so a source that has not
        // been queried yet adds nothing.
        _readState.SetRead(ids, read: true);
        return Task.CompletedTask;
    }

    public string? GetLocalPath(WorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Find(item)?.FullPath;
    }

    /// <summary>Called by the engine when a panel's registration is removed.</summary>
    public void ReleasePanel(string panelId) => _watchers.Release(panelId);

    public void Dispose() => _watchers.Dispose();

    /// <summary>Human sizes the way Explorer shows them, not "1.4 MiB".</summary>
    internal static string FormatSize(long bytes)
    {
        // Sizes use binary units with KB/MB/GB labels in the current culture. For example, 1536
        // gives "1.5 KB" and 1023 gives "1,023 B" in en-US.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        return bytes switch
        {
            < 1024 => bytes.ToString("N0", culture) + " B",
            < 1024 * 1024 => (bytes / 1024.0).ToString("N1", culture) + " KB",
            < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("N1", culture) + " MB",
            _ => (bytes / (1024.0 * 1024 * 1024)).ToString("N1", culture) + " GB",
        };
    }

    /// <summary>
    /// Re-resolved from the item id: the registration could have been removed
    /// between Query and Get*, and the id alone identifies the file.
    /// </summary>
    private FileEntry? Find(WorkItem item)
        => _listings.TryGetValue(item.SourceId, out var files)
           && files.TryGetValue(item.Id, out var file)
            ? file
            : null;

    private WorkItem ToWorkItem(FileEntry f, SourceRef folder, bool showSourceBadge)
    {
        // Ids trimmed from the capped read store show as unread again.
        var read = _readState.IsRead(f.Id);
        IReadOnlyList<Badge> badges = showSourceBadge
            ? [new Badge(folder.Name, BadgeKind.Neutral)]
            : [];

        // A file "logs/a.txt" of 2,048 bytes gets the preview "logs · 2.0 KB", and one at the root
        // gets just "2.0 KB".
        return new WorkItem(
            ProviderId,
            folder.Id,
            f.Id,
            f.Name,
            f.Arrived,
            Author: null,
            Url: null,
            IsRead: read,
            Badges: badges)
        {
            // Ordering keeps using "newest file first" (Arrived), which is
            // what an inbox of dropped files means. Updated is the separate,
            // source-neutral change marker for the UI.
            Updated = f.Modified,
            SourceName = folder.Name,
            Preview = f.Subfolder is { } sub ? sub + " · " + FormatSize(f.Size) : FormatSize(f.Size),
            // The relative path makes files in sub folders findable and
            // distinguishes same-named files without doubling the Name.
            SearchText = f.RelativePath,
        };
    }
}
