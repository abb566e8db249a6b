using System;
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>The mail dialog bound to the DI container, the credential store and the tester.</summary>
internal sealed class MailDialogs(IServiceProvider services, ICredentialStore credentials) : IMailDialogs
{
    /// <summary>
    /// No tester is registered in demo mode, so GetService yields null and the view model gets
    /// none.
    /// </summary>
    public bool EditAccount(MailSettings mail)
        => DialogService.ShowModal(new MailAccountDialog(new MailAccountDialogViewModel(mail, services.GetService<IMailAccountTester>(), credentials)));
}
