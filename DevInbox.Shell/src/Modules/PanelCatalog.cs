using System;
using System.Collections.Generic;
using System.Linq;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>Composes the configured source modules into the full panel list.</summary>
public static class PanelCatalog
{
    /// <summary>
    /// Every module's panels in module order, stamped with their owning <see cref="ISourceModule.Id"/>.
    /// </summary>
    public static IReadOnlyList<PanelDefinition> Build(
        IEnumerable<ISourceModule> modules, UserSettings settings, bool demo)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(settings);
        // Each module's own ModuleId is overwritten with its Id, so a module never needs to set
        // it. The order is modules in enumeration order, then each module's panels in its settings
        // order.
        return [.. modules.SelectMany(
            m => m.BuildPanels(settings, demo)
                 .Select(d => d with { ModuleId = m.Id }))];
    }

    /// <summary>
    /// The filter tabs of the module that owns the panel, the default default when it has none.
    /// </summary>
    public static List<FilterTabSettings> FilterTabsFor(
        IEnumerable<ISourceModule> modules, UserSettings settings, string panelId)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // The first non-null answer in module order wins. When every module returns null, the
        // caller gets a new empty list rather than null.
        return modules.Select(m => m.FilterTabsOf(settings, panelId))
                      .FirstOrDefault(t => t is not null) ?? new List<FilterTabSettings>();
    }
}
