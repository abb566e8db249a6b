/*
 * Edits a Jira connection (base URL, auth mode, username, secret), validates it, and either tests
 * it against the server or commits it. Write is the shared validation step: it normalizes the URL,
 * checks the username rules and rejects Basic on cloud URLs, then copies the values into a target
 * settings object. Test runs Write on a throwaway JiraSettings, so probing never alters the saved
 * settings, then calls the connector with the typed or stored secret. Apply runs Write on the live
 * settings and stores a typed secret under the connector's key for the normalized URL. Changes to
 * BaseUrl or Auth re-raise notifications for the derived labels and radio flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Jira;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Backs the manual Jira connection dialog: account, credential and live test.
/// The secret is persisted only through the credential store.
/// </summary>
public sealed partial class JiraConnectionDialogViewModel : ObservableObject
{
    /// <summary>
    /// Live settings object that Apply writes into; Test only ever writes a separate probe.
    /// </summary>
    private readonly JiraSettings _settings;
    private readonly IJiraConnector _connector;
    private readonly ICredentialStore _credentials;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCloud))]
    private string _baseUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsUsername), nameof(NeedsSecret), nameof(SecretLabel), nameof(UsernameLabel))]
    private JiraAuth _auth;

    [ObservableProperty]
    private string _username;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand))]
    private bool _isTesting;

    [ObservableProperty]
    private string _testResult;

    public JiraConnectionDialogViewModel(
        JiraSettings settings, IJiraConnector connector, ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _connector = connector;
        _credentials = credentials;
        _baseUrl = settings.BaseUrl;
        // Atlassian Cloud only accepts API tokens: opening the dialog on a cloud
        // account means the token is what the user needs.
        _auth = settings.Auth == JiraAuth.Basic && IsCloudUrl(settings.BaseUrl)
            ? JiraAuth.ApiToken
            : settings.Auth;
        _username = settings.Username;
        // Computed once from the original base URL, so later edits to BaseUrl don't update it.
        HasStoredSecret = settings.IsConfigured
            && credentials.GetPassword(connector.CredentialKey(settings.BaseUrl)) != null;
    }

    /// <summary>The secret field.</summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>True when a secret is already stored for this instance.</summary>
    public bool HasStoredSecret { get; }

    /// <summary>
    /// Token and Anonymous need no username; Anonymous is the only mode without a secret.
    /// </summary>
    public bool NeedsUsername => Auth is JiraAuth.Basic or JiraAuth.ApiToken;

    public bool NeedsSecret => Auth != JiraAuth.Anonymous;

    public string SecretLabel => Auth switch
    {
        JiraAuth.Basic => L.T("Jira_Password"),
        JiraAuth.ApiToken => L.T("Jira_ApiToken"),
        _ => L.T("Jira_Token"),
    };

    public string UsernameLabel => Auth == JiraAuth.ApiToken ? L.T("Jira_Email") : L.T("Jira_Username");

    /// <summary>True when the URL points at Atlassian Cloud — where only API tokens work.</summary>
    public bool IsCloud => IsCloudUrl(BaseUrl);

    private static bool IsCloudUrl(string url) =>
        JiraOptions.TryNormalizeBaseUrl(url, out var normalized) && JiraOptions.IsCloudUrl(normalized!);

    // Radio-button bindings onto the single Auth property.
    public bool IsApiToken { get => Auth == JiraAuth.ApiToken; set { if (value) Auth = JiraAuth.ApiToken; } }

    public bool IsToken { get => Auth == JiraAuth.Token; set { if (value) Auth = JiraAuth.Token; } }

    public bool IsBasic { get => Auth == JiraAuth.Basic; set { if (value) Auth = JiraAuth.Basic; } }

    public bool IsAnonymous { get => Auth == JiraAuth.Anonymous; set { if (value) Auth = JiraAuth.Anonymous; } }

    /// <summary>
    /// Mirrors the constructor rule: only Basic is switched to ApiToken on a cloud URL, so Token or
    /// Anonymous stay selected.
    /// </summary>
    partial void OnBaseUrlChanged(string value)
    {
        if (Auth == JiraAuth.Basic && IsCloudUrl(value))
        {
            Auth = JiraAuth.ApiToken;
        }
    }

    partial void OnAuthChanged(JiraAuth value)
    {
        // The radio-button pairs read the same property; re-notify every edge.
        OnPropertyChanged(nameof(IsToken));
        OnPropertyChanged(nameof(IsBasic));
        OnPropertyChanged(nameof(IsApiToken));
        OnPropertyChanged(nameof(IsAnonymous));
    }

    /// <summary>
    /// Disabling the command while IsTesting is true keeps repeated clicks from starting
    /// overlapping probes.
    /// </summary>
    private bool CanTest() => !IsTesting;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        // A fresh settings object lets the probe use normalized values without touching _settings
        // before Apply.
        var probe = new JiraSettings();
        var validation = Write(probe);
        if (validation != null) { TestResult = validation; return; }
        IsTesting = true;
        TestResult = L.T("Jira_Testing");
        try
        {
            // CancellationToken.None means the probe runs until the connector returns or throws.
            var info = await _connector.TestAsync(probe, EffectiveSecret(probe), CancellationToken.None);
            // Example: title "Jira" and version "9.12" give "Jira 9.12"; an empty version leaves
            // just the title.
            var server = string.IsNullOrEmpty(info.Version) ? info.ServerTitle : $"{info.ServerTitle} {info.Version}";
            TestResult = info.UserDisplayName == null
                ? L.F("Jira_TestOkAnonymous", server)
                : L.F("Jira_TestOk", info.UserDisplayName, server);
        }
        catch (Exception ex)
        {
            // Any exception from the probe becomes a failure message carrying its text; the
            // finally block re-enables the command on both paths.
            TestResult = L.F("Jira_TestFailed", ex.Message);
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Commits the form into <see cref="JiraSettings"/> and the credential
    /// store. Returns a validation message, or <c>null</c> on success.
    /// </summary>
    public string? Apply()
    {
        var error = Write(_settings);
        if (error != null) return error;
        // Write has already updated _settings here, so a missing-secret error still leaves the new
        // URL, mode and username in place.
        if (NeedsSecret)
        {
            if (Secret.Length > 0)
            {
                // The key comes from the normalized URL that Write stored, not the raw field;
                // username-less modes use the account name "token".
                _credentials.SetPassword(
                    _connector.CredentialKey(_settings.BaseUrl),
                    NeedsUsername ? _settings.Username : "token",
                    Secret);
            }
            else if (_credentials.GetPassword(_connector.CredentialKey(_settings.BaseUrl)) == null)
            {
                // A blank Secret with nothing stored is rejected; a blank Secret with a stored one
                // keeps the stored value.
                return L.T(Auth == JiraAuth.Basic ? "Jira_PasswordRequired" : "Jira_TokenRequired");
            }
        }
        return null;
    }

    /// <summary>
    /// The typed secret wins; otherwise the stored one for the probe's normalized URL is used,
    /// which may be null.
    /// </summary>
    private string? EffectiveSecret(JiraSettings copy) =>
        Secret.Length > 0
            ? Secret
            : _credentials.GetPassword(_connector.CredentialKey(copy.BaseUrl));

    /// <summary>
    /// Checks run in order and return on the first failure; target is modified only after all pass.
    /// </summary>
    private string? Write(JiraSettings target)
    {
        if (!JiraOptions.TryNormalizeBaseUrl(BaseUrl, out var normalized))
            return L.T("Jira_UrlInvalid");
        if (Auth == JiraAuth.Basic && string.IsNullOrWhiteSpace(Username))
            return L.T("Jira_UserRequired");
        // The email check only looks for an '@' anywhere in the untrimmed username.
        if (Auth == JiraAuth.ApiToken && !Username.Contains('@', StringComparison.Ordinal))
            return L.T("Jira_EmailRequired");
        if (Auth == JiraAuth.Basic && JiraOptions.IsCloudUrl(normalized!))
            return L.T("Jira_CloudNeedsApiToken");
        target.BaseUrl = normalized!.ToString();
        target.Auth = Auth;
        // Checks above saw the untrimmed value; only the stored username is trimmed.
        target.Username = Username.Trim();
        return null;
    }
}
