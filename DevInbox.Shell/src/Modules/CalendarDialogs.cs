/*
 * Opens the calendar panel dialog modally and returns ShowModal's result. Its view model is built
 * from the panel settings, the credential store and an ICalendarTester that is looked up in the
 * container on each call.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

internal sealed class CalendarDialogs(IServiceProvider services, ICredentialStore credentials) : ICalendarDialogs
{
    public bool EditPanel(CalendarPanelSettings panel, bool isNew)
    {
        // GetService returns null when no ICalendarTester is registered, and the view model then
        // receives null.
        CalendarPanelDialog dialog = new(new CalendarPanelDialogViewModel(panel,
                                                                          services.GetService<ICalendarTester>(),
                                                                          credentials,
                                                                          isNew));
        return DialogService.ShowModal(dialog);
    }
}
