/*
 * Contract for opening a URL outside the app, where web views send links.
 */
namespace DevInbox.Shell.Infrastructure;

public interface IBrowserLauncher
{
    void Open(string url);
}
