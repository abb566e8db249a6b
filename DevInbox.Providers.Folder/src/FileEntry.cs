namespace DevInbox.Providers.Folder;

/// <summary>One file, as much metadata as <b>FileInfo</b> could establish.</summary>
internal sealed record FileEntry(
    string Id,
    string FullPath,
    string RelativePath,
    long Size,
    DateTimeOffset Created,
    DateTimeOffset Modified)
{
    /// <summary>The file name alone — what a person sees in the list.</summary>
    public string Name => Path.GetFileName(FullPath);

    /// <summary>
    /// When the file arrived: the later of the creation and the write time
    /// (a copy can report a creation time older than the modification).
    /// </summary>
    public DateTimeOffset Arrived => Created > Modified ? Created : Modified;

    /// <summary>The sub folder inside the scanned root, for the preview.</summary>
    public string? Subfolder
    {
        get
        {
            var dir = Path.GetDirectoryName(RelativePath);
            // For "logs/a.txt" this gives "logs". A file at the root has an empty directory name
            // and gets null, so its preview shows only the size.
            return string.IsNullOrEmpty(dir) ? null : dir;
        }
    }
}

/// <summary>The outcome of one folder: the files, and whether more existed than we looked at.</summary>
internal sealed record ScanResult(
    IReadOnlyList<FileEntry> Files,
    bool Truncated);
