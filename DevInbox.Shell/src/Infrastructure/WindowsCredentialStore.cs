using DevInbox.Core.Abstractions;
using Meziantou.Framework.Win32;

namespace DevInbox.Shell.Infrastructure;

/// <summary>The program's <see cref="ICredentialStore"/>: secrets in the Windows Credential Manager, one entry per key.</summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    public string? GetPassword(string key) => CredentialManager.ReadCredential(key)?.Password;

    public void SetPassword(string key, string userName, string password) =>
        CredentialManager.WriteCredential(key, userName, password, CredentialPersistence.LocalMachine);

    public void Delete(string key) => CredentialManager.TryDeleteCredential(key);
}
