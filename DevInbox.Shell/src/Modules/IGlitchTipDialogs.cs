/*
 * Edits GlitchTip connection settings and panel settings, and each edit reports a bool result.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IGlitchTipDialogs
{
    bool EditConnection(GlitchTipSettings glitchTip);
    bool EditPanel(GlitchTipPanelSettings panel, string connectionId, bool isNew);
}
