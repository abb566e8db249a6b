using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Dialog for one configurable mail account, including a connection test.
/// </summary>
public sealed partial class MailAccountDialogViewModel : ObservableObject
{
    private readonly MailSettings _mail;
    private readonly IMailAccountTester? _tester;
    private readonly ICredentialStore _credentials;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _imapHost;
    [ObservableProperty] private string _imapPort;
    [ObservableProperty] private bool _imapStartTls;
    [ObservableProperty] private string _username;
    [ObservableProperty] private string _displayName;
    [ObservableProperty] private string _folders;
    [ObservableProperty] private bool _useIdle;
    [ObservableProperty] private string _pollingSeconds;
    [ObservableProperty] private bool _threadView;
    [ObservableProperty] private bool _flashTaskbar;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(TestCommand))] private bool _isTesting;
    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool _testOk;

    /// <summary>Seeds the fields from the given account.</summary>
    public MailAccountDialogViewModel(MailSettings mail, IMailAccountTester? tester, ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(mail);
        _mail = mail;
        _tester = tester;
        _credentials = credentials;
        _enabled = mail.Enabled;
        _displayName = mail.Name ?? string.Empty;
        _imapHost = mail.ImapHost;
        _imapPort = mail.ImapPort.ToString(CultureInfo.InvariantCulture);
        _imapStartTls = mail.ImapTls == TlsMode.StartTls;
        _username = mail.Username;
        _folders = string.Join(", ", mail.Folders);
        _useIdle = mail.UseIdle;
        _pollingSeconds = mail.PollingSeconds.ToString(CultureInfo.InvariantCulture);
        _threadView = mail.ThreadView;
        _flashTaskbar = mail.FlashTaskbar;
        // Evaluated once here; without a tester or a username there is no credential key, so it
        // stays false.
        HasStoredPassword = tester != null && !string.IsNullOrWhiteSpace(mail.Username)
            && credentials.GetPassword(tester.CredentialKey(mail.Username)) != null;
    }

    /// <summary>Passwort-Eingabe; leer lässt ein bereits gespeichertes Passwort unverändert.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Gibt an, ob für das Konto bereits ein Passwort gespeichert ist.</summary>
    public bool HasStoredPassword { get; }

    /// <summary>Switching the IMAP transport moves the port between the defaults 993 and 143.</summary>
    partial void OnImapStartTlsChanged(bool value)
    {
        // Only the two defaults are swapped; any other port is kept as entered.
        if (value && ImapPort == "993") { ImapPort = "143"; }       // SSL→STARTTLS: default port follows
        else if (!value && ImapPort == "143") { ImapPort = "993"; }
    }

    private bool CanTest() => !IsTesting && _tester is not null;

    /// <summary>Tests connection and login and checks each configured folder; the result
    /// lists the message count or the error per folder.</summary>
    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        // The test writes into a throwaway copy, so running a test never changes the stored
        // account.
        var draft = new MailSettings();
        var error = Write(draft);
        if (error is not null)
        {
            TestOk = false;
            TestResult = error;
            return;
        }
        // An empty field falls back to the stored password, looked up under the trimmed username
        // from the draft.
        var password = Password.Length > 0 ? Password : _credentials.GetPassword(_tester!.CredentialKey(draft.Username)) ?? string.Empty;
        if (password.Length == 0)
        {
            TestOk = false;
            TestResult = L.T("Mail_PasswordRequired");
            return;
        }
        // While true, TestCommand cannot execute, so a second test cannot start; the finally block
        // always resets it.
        IsTesting = true;
        TestResult = L.T("Mail_Testing");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the bound properties below are
            // set.
            var checks = await _tester!.TestAsync(draft, password, CancellationToken.None).ConfigureAwait(true);
            // Any folder error marks the test as failed; an empty result list counts as OK.
            TestOk = checks.All(c => c.Error is null);
            var detail = string.Join(", ", checks.Select(c => c.Error is null
                ? L.F("Mail_TestFolderOk", c.Folder, c.MessageCount)
                : L.F("Mail_TestFolderFailed", c.Folder, c.Error)));
            TestResult = (TestOk ? L.T("Mail_TestOk") : L.T("Mail_TestPartial")) + " " + detail;
        }
        catch (Exception ex)
        {
            TestOk = false;
            TestResult = L.F("Mail_TestFailed", ex.Message);
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>Writes the dialog entries into the given mail account. The password is
    /// stored only if one was entered; an enabled account without a stored password
    /// requires one. Returns an error message or null.</summary>
    public string? Apply()
    {
        // The account fields are written even when the password check below then returns an error.
        var error = Write(_mail);
        if (error is not null) { return error; }
        // Without a tester nothing is stored, so an enabled account then gets the password error.
        // The stored password is looked up under the username just written, not the one loaded.
        if (_tester is not null && Password.Length > 0)
        {
            _credentials.SetPassword(_tester.CredentialKey(_mail.Username), _mail.Username, Password);
        }
        else if (Enabled && (_tester is null || _credentials.GetPassword(_tester.CredentialKey(_mail.Username)) is null))
        {
            return L.T("Mail_PasswordRequired");
        }
        return null;
    }

    /// <summary>
    /// All checks run before the first assignment, so an error leaves the target unchanged; only
    /// the first failing check is reported.
    /// </summary>
    private string? Write(MailSettings target)
    {
        if (string.IsNullOrWhiteSpace(ImapHost)) { return L.T("Mail_HostRequired"); }
        if (string.IsNullOrWhiteSpace(Username)) { return L.T("Mail_UserRequired"); }
        if (!int.TryParse(ImapPort, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            return L.T("Mail_PortInvalid");
        }
        // At least 15 seconds; there is no upper bound.
        if (!int.TryParse(PollingSeconds, CultureInfo.InvariantCulture, out var polling) || polling < 15)
        {
            return L.T("Mail_PollingInvalid");
        }
        // Commas and semicolons both separate; "INBOX; Sent,," yields INBOX and Sent, and an empty
        // result becomes INBOX below.
        var folders = Folders.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

        target.Enabled = Enabled;
        target.Name = string.IsNullOrWhiteSpace(DisplayName) ? null : DisplayName.Trim();
        target.ImapHost = ImapHost.Trim();
        target.ImapPort = port;
        target.ImapTls = ImapStartTls ? TlsMode.StartTls : TlsMode.SslOnConnect;
        target.Username = Username.Trim();
        target.Folders = folders.Count > 0 ? folders : ["INBOX"];
        target.UseIdle = UseIdle;
        target.PollingSeconds = polling;
        target.ThreadView = ThreadView;
        target.FlashTaskbar = FlashTaskbar;
        return null;
    }
}
