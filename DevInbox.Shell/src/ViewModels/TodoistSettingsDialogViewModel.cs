namespace DevInbox.Shell.ViewModels;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Providers.Todoist;
using DevInbox.Providers.Todoist.Models;
using DevInbox.Shell.Settings;

/// <summary>
/// Backs the token dialog: tests the typed token against the Todoist API and,
/// on confirm, stores it in the credential store and enables the provider.
/// </summary>
public sealed partial class TodoistSettingsDialogViewModel : ObservableObject
{
    private readonly TodoistSettings _settings;
    private readonly Func<string, TodoistApiClient> _apiClientFactory;
    private readonly ICredentialStore _credentials;

    public TodoistSettingsDialogViewModel(
        TodoistSettings settings,
        Func<string, TodoistApiClient> apiClientFactory,
        ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _apiClientFactory = apiClientFactory;
        _credentials = credentials;
        // Read once at construction, so this never changes while the dialog is open, even after
        // Apply stores a token. When no key is set, the store is not queried.
        HasStoredToken = settings.CredentialManagerKey is not null
            && credentials.GetPassword(settings.CredentialManagerKey) is not null;
    }

    public string Token { get; set; } = string.Empty;

    public bool HasStoredToken { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestCommand))]
    private bool _isTesting;

    [ObservableProperty]
    private string? _testResult;

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestAsync()
    {
        // Copied once so the whole request uses the token as it was at click time.
        string token = Token;
        if (token.Length == 0)
        {
            TestResult = "❌ " + Infrastructure.L.T("Todoist_TokenEmpty");
            return;
        }

        // Raising IsTesting disables TestCommand, so tests cannot overlap; the finally block
        // re-enables it even when the request throws.
        IsTesting = true;
        TestResult = null;
        try
        {
            var client = _apiClientFactory(token);
            // GetProjectsAsync gives an empty list on any failure, so the token is checked first.
            if (await client.TestConnectionAsync(CancellationToken.None) is { } error)
            {
                TestResult = "❌ " + error;
                return;
            }

            IReadOnlyList<TodoistProject> projects = await client.GetProjectsAsync(CancellationToken.None);
            TestResult = $"✓ {Infrastructure.L.T("Todoist_Connected")}: {projects.Count} {(projects.Count == 1 ? "project" : "projects")}";
        }
        catch (Exception ex)
        {
            TestResult = "❌ " + (ex.Message ?? "Unknown error");
        }
        finally
        {
            IsTesting = false;
        }
    }

    private bool CanTest() => !IsTesting;

    /// <summary>
    /// Stores the token and enables the provider. Returns an error message when
    /// validation fails.
    /// </summary>
    public string? Apply()
    {
        // Returns before anything is written, so a rejected apply changes neither the enabled flag
        // nor the stored credential.
        if (Token.Length == 0)
        {
            return Infrastructure.L.T("Todoist_TokenEmpty");
        }

        _settings.Enabled = true;
        // Requires CredentialManagerKey to be set; the null-forgiving operator only silences the
        // compiler. The user name is always "user".
        _credentials.SetPassword(_settings.CredentialManagerKey!, "user", Token);
        return null;
    }
}

/// <summary>Project row with selection state for the dialog's checkbox list.</summary>
public sealed partial class SelectableProject : ObservableObject
{
    [ObservableProperty] private string _id = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private bool _isSelected;
}
