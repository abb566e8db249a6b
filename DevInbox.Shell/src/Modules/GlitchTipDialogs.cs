/*
 * Opens the GlitchTip connection and panel dialogs modally over view models built from the given
 * settings, and returns ShowModal's result. The connection dialog also gets the credential store,
 * and the panel dialog gets the connection id and isNew. GetRequiredService throws
 * InvalidOperationException when IGlitchTipConnector is missing, so neither dialog opens without
 * one.
 */
namespace DevInbox.Shell.Modules;

using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.DependencyInjection;

internal sealed class GlitchTipDialogs : IGlitchTipDialogs
{
    private readonly IServiceProvider _services;
    private readonly ICredentialStore _credentials;

    public GlitchTipDialogs(IServiceProvider services, ICredentialStore credentials)
    {
        _services = services;
        _credentials = credentials;
    }

    public bool EditConnection(GlitchTipSettings glitchTip)
    {
        // The connector is resolved each time a dialog opens, not held by this class.
        var dialog = new Views.Dialogs.GlitchTipConnectionDialog(new GlitchTipConnectionDialogViewModel(
            glitchTip, _services.GetRequiredService<IGlitchTipConnector>(), _credentials));
        return Views.DialogService.ShowModal(dialog);
    }

    public bool EditPanel(GlitchTipPanelSettings panel, string connectionId, bool isNew)
    {
        var dialog = new Views.Dialogs.GlitchTipPanelDialog(new GlitchTipPanelDialogViewModel(
            panel, _services.GetRequiredService<IGlitchTipConnector>(), connectionId, isNew));
        return Views.DialogService.ShowModal(dialog);
    }
}
