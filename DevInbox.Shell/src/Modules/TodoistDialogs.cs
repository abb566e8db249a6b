using DevInbox.Core.Abstractions;
using DevInbox.Providers.Todoist;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>The Todoist dialogs: the token dialog for the account, the full panel dialog (token, projects, filters) for a panel.</summary>
internal sealed class TodoistDialogs(IServiceProvider services, ICredentialStore credentials) : ITodoistDialogs
{
    public bool EditConnection(TodoistSettings account)
        => DialogService.ShowModal(new TodoistSettingsDialog(new TodoistSettingsDialogViewModel(
            account, ApiClients(), credentials)));

    public bool EditPanel(TodoistPanelSettings panel, TodoistSettings account, bool isNew)
        => DialogService.ShowModal(new TodoistConfigDialog(new TodoistConfigDialogViewModel(
            panel, ApiClients(), credentials, account, isNew)));

    /// <summary>Resolved when a dialog opens: the API client factory exists outside the demo only.</summary>
    private Func<string, TodoistApiClient> ApiClients() => services.GetRequiredService<Func<string, TodoistApiClient>>();
}
