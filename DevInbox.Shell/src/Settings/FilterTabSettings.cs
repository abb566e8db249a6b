using DevInbox.Core.Filtering;

namespace DevInbox.Shell.Settings;

/// <summary>
/// One tab above a panel or section. The first tab is always the broad view ("All" in
/// English, "Alle" in German) and mirrors the panel/section filter. Other tabs always
/// narrow that root filter; leaving Filter empty mirrors the panel filter exactly.
/// </summary>
public sealed class FilterTabSettings
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to All, so a new tab narrows nothing and shows exactly the panel's items.
    /// </summary>
    public FilterDefinition Filter { get; set; } = FilterDefinition.All;
}
