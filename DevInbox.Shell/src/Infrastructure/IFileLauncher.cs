/*
 * Contract for opening a file path or revealing it in its folder.
 */
namespace DevInbox.Shell.Infrastructure;

public interface IFileLauncher
{
    void Open(string path);
    void ShowInFolder(string path);
}
