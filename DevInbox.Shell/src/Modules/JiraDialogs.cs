using System;
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>
/// Creates the Jira dialogs at the point of use from the provider's DI registration (which also
/// provides the shared <see cref="IJiraConnector"/>).
/// </summary>
internal sealed class JiraDialogs : IJiraDialogs
{
    private readonly IServiceProvider _services;
    private readonly ICredentialStore _credentials;

    public JiraDialogs(IServiceProvider services, ICredentialStore credentials)
    {
        _services = services;
        _credentials = credentials;
    }

    /// <summary>
    /// The connector is resolved from DI each time a dialog opens rather than held in a field. The
    /// result is whatever ShowModal returns.
    /// </summary>
    public bool EditConnection(JiraSettings jira)
        => DialogService.ShowModal(new JiraConnectionDialog(
            new JiraConnectionDialogViewModel(jira, _services.GetRequiredService<IJiraConnector>(), _credentials)));

    /// <summary>
    /// The panel dialog gets the connection id, not the settings. It passes that id to the
    /// connector to fetch filters and counts from the saved connection.
    /// </summary>
    public bool EditPanel(JiraPanelSettings panel, string connectionId, bool isNew)
        => DialogService.ShowModal(new JiraPanelDialog(new JiraPanelDialogViewModel(
            panel, _services.GetRequiredService<IJiraConnector>(), connectionId, isNew)));
}
