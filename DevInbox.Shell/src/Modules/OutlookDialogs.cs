/*
 * Opens the Outlook mailbox dialog modally and returns ShowModal's result. The connection is
 * looked up with GetService on each call, so a container without IOutlookConnection hands the view
 * model null instead of throwing.
 */
using DevInbox.Providers.Outlook;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>What the Outlook module asks of the host: its one dialog.</summary>
internal sealed class OutlookDialogs : IOutlookDialogs
{
    private readonly IServiceProvider _services;
    public OutlookDialogs(IServiceProvider services) => _services = services;

    public bool EditMailbox(OutlookSettings mailbox, bool isNew)
        => DialogService.ShowModal(new OutlookMailboxDialog(new OutlookMailboxDialogViewModel(
            mailbox, _services.GetService<IOutlookConnection>(), isNew)));
}
