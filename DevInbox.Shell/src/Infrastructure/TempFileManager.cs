using System.IO;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// Writes attachments to temporary files so the system can open them, and removes them again.
/// </summary>
public sealed class TempFileManager(AppPaths paths, IFileLauncher launcher)
{
    /// <summary>Extensions that run code when opened: programs, scripts, installers, shortcuts, macro documents.</summary>
    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".cpl", ".dll", ".msi", ".msp", ".msc", ".bat", ".cmd", ".ps1", ".psm1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".reg", ".lnk", ".url", ".application",
        ".appref-ms", ".iso", ".img", ".vhd", ".vhdx", ".docm", ".xlsm", ".pptm",
    };

    /// <summary>Whether opening a file of this name could run code (Windows drops trailing dots and spaces).</summary>
    public static bool IsRisky(string fileName) => RiskyExtensions.Contains(Path.GetExtension(fileName.TrimEnd('.', ' ')));

    /// <summary>
    /// Copies <paramref name="content"/> into a folder of its own under the temp directory, so the
    /// file keeps its name and two files of one name never meet; returns the file's path.
    /// </summary>
    public async Task<string> WriteAsync(string fileName, Stream content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var folder = Path.Combine(paths.TempDirectory, Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, SafeName(fileName));
        await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        {
            await content.CopyToAsync(file).ConfigureAwait(false);
        }

        return path;
    }

    /// <summary>Opens a written file with its default program.</summary>
    public void Open(string path) => launcher.Open(path);

    /// <summary>Deletes written files and their folders; a file still open elsewhere stays.</summary>
    public void Delete(IEnumerable<string> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
                if (Path.GetDirectoryName(file) is { } folder && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Best effort: the next cleanup of the temp folder gets it.
            }
        }
    }

    /// <summary>The name without any folder part or characters the file system refuses.</summary>
    private static string SafeName(string fileName)
    {
        var name = Path.GetFileName(fileName ?? string.Empty);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(name) ? "attachment" : name;
    }
}
