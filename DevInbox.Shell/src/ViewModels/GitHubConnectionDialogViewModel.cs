/*
 * Edits the GitHub host and the token used with it. A token is chosen in this order: the one typed
 * into the box, then one read from gh, then the one already stored under the host's credential
 * key. Test and UseGitHubCli share IsBusy, which disables both commands while either one runs. A
 * successful test remembers the login. Changing the host discards the gh token and the login.
 * Apply validates the host, stores any new token and updates the settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.GitHub;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>Dialog připojení GitHubu: hostitel, token a případné převzetí tokenu od <c>gh</c>.</summary>
public sealed partial class GitHubConnectionDialogViewModel : ObservableObject
{
    private readonly GitHubSettings _settings;
    private readonly IGitHubConnector _connector;
    private readonly ICredentialStore _credentials;
    /// <summary>
    /// Holds the login from the last successful test. It is null before any test and after a host
    /// change. Apply writes it to the settings and uses it as the credential user name.
    /// </summary>
    private string? _login;

    public GitHubConnectionDialogViewModel(GitHubSettings settings, IGitHubConnector connector,
        ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _connector = connector;
        _credentials = credentials;
        _host = settings.Host;
        _login = settings.Login;
        // This looks only at the key of the host currently saved in settings, not at a host typed
        // later.
        _hasStoredToken = !string.IsNullOrEmpty(credentials.GetPassword(settings.CredentialKey));
    }

    /// <summary>Nový token zadaný do boxu. Prázdný = zůstane dosavadní, nebo se použije token převzatý od <c>gh</c>.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Token převzatý od <c>gh</c> pro <see cref="Host"/>. <see cref="Token"/> má před ním vždy přednost.</summary>
    private string? CliToken { get; set; }

    [ObservableProperty] private string _host;

    /// <summary>A gh token and a login belong to the host they were read for.</summary>
    partial void OnHostChanged(string value)
    {
        CliToken = null;
        _login = null;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand), nameof(UseGitHubCliCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _testResult;

    /// <summary>Zda pro uložené nastavení už v úložišti leží token.</summary>
    [ObservableProperty] private bool _hasStoredToken;

    private bool CanCallServer() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCallServer))]
    private async Task Test()
    {
        string? host = GitHubOptions.NormalizeHost(Host);
        if (host is null)
        {
            TestResult = L.T("GitHub_HostInvalid");
            return;
        }

        IsBusy = true;
        TestResult = L.T("Jira_Testing");
        try
        {
            // CancellationToken.None means a running test cannot be cancelled from the dialog.
            GitHubConnectionInfo info = await _connector.TestAsync(host, EffectiveToken(host), CancellationToken.None);
            _login = info.Login;
            // Null scopes produce the message without scopes. An empty scope string is shown as a
            // dash.
            TestResult = info.Scopes is null
                ? L.F("GitHub_TestOk", info.Login)
                : L.F("GitHub_TestOkScopes", info.Login, info.Scopes.Length == 0 ? "–" : info.Scopes);
        }
        catch (Exception ex)
        {
            // Any exception becomes result text, and _login keeps its earlier value.
            TestResult = L.F("Jira_TestFailed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCallServer))]
    private async Task UseGitHubCli()
    {
        string? host = GitHubOptions.NormalizeHost(Host);
        if (host is null)
        {
            TestResult = L.T("GitHub_HostInvalid");
            return;
        }

        IsBusy = true;
        TestResult = L.T("GitHub_CliReading");
        string? token;
        try
        {
            token = await _connector.TokenFromGitHubCliAsync(host, CancellationToken.None);
        }
        finally
        {
            // IsBusy is cleared even if reading from gh throws; in that case the exception leaves
            // the method.
            IsBusy = false;
        }

        if (token is null)
        {
            TestResult = L.F("GitHub_CliNoToken", host);
            return;
        }

        CliToken = token;
        await Test();
        // The "taken" note is added only when the test has set a login and its text begins with
        // the check mark.
        if (_login != null && TestResult?.StartsWith('✔') == true)
        {
            TestResult = TestResult + " " + L.T("GitHub_CliTaken");
        }
    }

    public string? Apply()
    {
        string? host = GitHubOptions.NormalizeHost(Host);
        if (host is null)
        {
            return L.T("GitHub_HostInvalid");
        }

        string key = GitHubOptions.CredentialKeyFor(host);
        // A typed token takes priority and is trimmed. Otherwise the gh token is used, and if
        // there is none the value is null.
        string? token = Token.Length > 0 ? Token.Trim() : CliToken;
        if (token is not null)
        {
            // When no login is known, "token" is used as the user name.
            _credentials.SetPassword(key, _login ?? "token", token);
        }
        else if (string.IsNullOrEmpty(_credentials.GetPassword(key)))
        {
            return L.T("Jira_TokenRequired");
        }

        if (!string.Equals(host, _settings.Host, StringComparison.OrdinalIgnoreCase))
        {
            _settings.Login = null;                  // účet z jiného serveru tu neplatí
        }

        _settings.Host = host;
        _settings.Login = _login ?? _settings.Login;
        return null;
    }

    /// <summary>
    /// This follows the same order as Apply but also falls back to the stored credential, so Test
    /// works with a saved token. A whitespace-only Token still wins and trims to an empty string.
    /// </summary>
    private string? EffectiveToken(string host) =>
        Token.Length > 0 ? Token.Trim()
        : CliToken ?? _credentials.GetPassword(GitHubOptions.CredentialKeyFor(host));
}
