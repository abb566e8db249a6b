/*
 * Opens the GitHub connection and panel dialogs modally and returns ShowModal's result. Both look
 * up IGitHubConnector in the container on every call; only the connection dialog also gets the
 * credential store, and the panel dialog gets the connection id instead. GetRequiredService throws
 * InvalidOperationException when no connector is registered, before any dialog opens.
 */
namespace DevInbox.Shell.Modules;

using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;

internal sealed class GitHubDialogs : IGitHubDialogs
{
    private readonly IServiceProvider _services;
    private readonly ICredentialStore _credentials;

    public GitHubDialogs(IServiceProvider services, ICredentialStore credentials)
    {
        _services = services;
        _credentials = credentials;
    }

    public bool EditConnection(GitHubSettings github)
    {
        var testConnection = _services.GetRequiredService<IGitHubConnector>();
        var dialog = new Views.Dialogs.GitHubConnectionDialog(new GitHubConnectionDialogViewModel(github, testConnection, _credentials));
        return Views.DialogService.ShowModal(dialog);
    }

    public bool EditPanel(GitHubPanelSettings panel, string connectionId, bool isNew)
    {
        var lookups = _services.GetRequiredService<IGitHubConnector>();
        var dialog = new Views.Dialogs.GitHubPanelDialog(new GitHubPanelDialogViewModel(panel, lookups, connectionId, isNew));
        return Views.DialogService.ShowModal(dialog);
    }
}
