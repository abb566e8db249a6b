/*
 * Lists what a detail view asks of its host: closing itself, confirming, and opening files or
 * their folders.
 */
namespace DevInbox.Shell.ViewModels;

public interface IDetailHost
{
    void Close(DetailViewModel detail);
    bool Confirm(string message);
    void OpenFile(string path);
    void ShowInFolder(string path);
}
