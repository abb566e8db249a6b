using System.Diagnostics;

namespace DevInbox.Shell.Infrastructure;

/// <summary>Opens links in the user's default browser (or the program registered for the scheme).</summary>
public sealed class BrowserLauncher : IBrowserLauncher
{
    public void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
