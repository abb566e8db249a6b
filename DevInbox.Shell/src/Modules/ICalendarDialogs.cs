/*
 * Contract for the dialog that edits a new or existing calendar panel's settings, returning a
 * bool.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface ICalendarDialogs
{
    bool EditPanel(CalendarPanelSettings panel, bool isNew);
}
