using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.GlitchTip;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// Backs the GlitchTip connection dialog. Holds the instance URL, token and organization; the organization may
/// either be typed in directly or chosen from the list discovered by <see cref="Test"/>.
/// </summary>
public sealed partial class GlitchTipConnectionDialogViewModel : ObservableObject
{
    private readonly GlitchTipSettings _settings;
    private readonly IGlitchTipConnector _connector;
    private readonly ICredentialStore _credentials;
    private IReadOnlyList<GlitchTipOrganization> _organizations = [];

    public GlitchTipConnectionDialogViewModel(GlitchTipSettings settings, IGlitchTipConnector connector,
        ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _connector = connector;
        _credentials = credentials;

        baseUrl = settings.BaseUrl;
        organization = settings.Organization;
        // Initial state uses the key stored in the settings. OnBaseUrlChanged recomputes it from
        // the edited URL.
        hasStoredToken = !string.IsNullOrEmpty(credentials.GetPassword(settings.CredentialKey));
    }

    /// <summary>A personal access token. Leave empty to keep the stored one.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Filled by <see cref="Test"/>; populates the organization dropdown.</summary>
    public ObservableCollection<string> OrganizationSlugs { get; } = [];

    [ObservableProperty] private string baseUrl;
    [ObservableProperty] private string organization;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(TestCommand))] private bool isBusy;
    [ObservableProperty] private string? testResult;
    [ObservableProperty] private bool hasStoredToken;

    partial void OnBaseUrlChanged(string value)
    {
        // An unparsable URL leaves HasStoredToken and Organization as they were. A slug inferred
        // from the URL replaces any organization already typed.
        if (GlitchTipOptions.TryParseUrl(value, out var bareUrl, out var inferredSlug))
        {
            // Re-evaluate: the token for an existing connection is re-used as-is; for a brand-new one the
            // Token field is authoritative and Apply stores it under whatever org we end up with.
            HasStoredToken = !string.IsNullOrEmpty(_credentials.GetPassword(GlitchTipOptions.CredentialKeyFor(bareUrl)));
            if (inferredSlug is not null)
                Organization = inferredSlug;
        }
    }

    private bool CanTest() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        if (!GlitchTipOptions.TryParseUrl(BaseUrl, out var url, out _))
        {
            TestResult = L.T("GlitchTip_UrlInvalid");
            return;
        }

        IsBusy = true;
        TestResult = L.T("Jira_Testing");

        try
        {
            _organizations = await _connector.TestAsync(BaseUrl, EffectiveToken(url));

            OrganizationSlugs.Clear();
            // Organizations with an empty slug are left out of the dropdown and the choices text,
            // but they still count in the checks below.
            foreach (var slug in _organizations.Select(o => o.Slug).Where(s => s.Length > 0))
                OrganizationSlugs.Add(slug);

            var choices = string.Join(", ", OrganizationSlugs);

            if (_organizations.Count == 0)
                TestResult = L.T("GlitchTip_TestNoOrganizations");
            else if (string.IsNullOrWhiteSpace(Organization) && _organizations.Count == 1)
            {
                Organization = _organizations[0].Slug;
                TestResult = L.F("GlitchTip_TestOk", _organizations[0].Name);
            }
            else if (string.IsNullOrWhiteSpace(Organization))
                TestResult = L.F("GlitchTip_TestPickOrganization", choices);
            else
            {
                // Matching trims the typed value and ignores case.
                var chosen = FindOrganization(Organization);
                TestResult = chosen is not null
                    ? L.F("GlitchTip_TestOk", chosen.Name)
                    : L.F("GlitchTip_TestUnknownOrganization", Organization.Trim(), choices);
            }
        }
        catch (Exception ex)
        {
            TestResult = L.F("Jira_TestFailed", ex.Message);
        }
        finally
        {
            // Runs on failure too, so TestCommand is re-enabled after any outcome.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Validates the dialog inputs and writes them back into the bound <see cref="GlitchTipSettings"/>.
    /// Returns a user-visible error message, or <c>null</c> on success.
    /// </summary>
    public string? Apply()
    {
        if (!GlitchTipOptions.TryParseUrl(BaseUrl, out var url, out _))
            return L.T("GlitchTip_UrlInvalid");

        var org = Organization.Trim();
        if (org.Length == 0)
            return L.T("GlitchTip_OrganizationRequired");

        var credentialKey = GlitchTipOptions.CredentialKeyFor(url);
        // A typed token replaces the stored credential, with the organization as its user name.
        // With nothing typed, a token must already be stored for this URL.
        if (Token.Trim().Length > 0)
            _credentials.SetPassword(credentialKey, org, Token.Trim());
        else if (string.IsNullOrEmpty(_credentials.GetPassword(credentialKey)))
            return L.T("Jira_TokenRequired");

        var orgName = FindOrganization(org)?.Name;
        // If the organization changed to one the last test did not return, the old display name is
        // dropped so it isn't shown for a different organization. The same slug in other letter
        // case keeps its name.
        if (orgName is null && !string.Equals(org, _settings.Organization, StringComparison.OrdinalIgnoreCase))
            _settings.OrganizationName = null;

        _settings.BaseUrl = url.ToString().TrimEnd('/');
        _settings.Organization = org;
        _settings.OrganizationName = orgName ?? _settings.OrganizationName;

        return null;
    }

    private GlitchTipOrganization? FindOrganization(string slug) =>
        _organizations.FirstOrDefault(o => string.Equals(o.Slug, slug.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The typed token, or — when left empty — the one already stored for this instance.</summary>
    private string? EffectiveToken(Uri url)
    {
        return Token.Trim().Length > 0 ? Token.Trim() : _credentials.GetPassword(GlitchTipOptions.CredentialKeyFor(url));
    }
}
