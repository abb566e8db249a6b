using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Modules;

/// <summary>What a connection's dialogs and connector get to talk to.</summary>
public interface IModuleHost
{
    UserSettings Settings { get; }
    bool IsDemo { get; }
    IDialogService Dialogs { get; }
    void ApplySettings();
    void SaveSettings();
    /// <summary>
    /// Takes a string key, the same shape the connectors' CredentialKey methods return.
    /// </summary>
    void ForgetCredentialIfUnused(string key);
}
