using System.Diagnostics;

namespace DevInbox.Shell.Infrastructure;

/// <summary>Opens files with their default program and shows them selected in Explorer.</summary>
public sealed class FileLauncher : IFileLauncher
{
    public void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    public void ShowInFolder(string path)
    {
        var start = new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path } };
        Process.Start(start)?.Dispose();
    }
}
