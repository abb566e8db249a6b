namespace DevInbox.Shell.Modules;

/// <summary>The modules DevInbox is built with.</summary>
public static class ModuleCatalog
{
    /// <summary>Every public (non-demo) module, in registration order.</summary>
    public static IReadOnlyList<ModuleRegistration> Public { get; } =
    [
        ImapModule.Register,
        OutlookModule.Register,
        RssModule.Register,
        CalendarModule.Register,
        BookmarkModule.Register,
        FolderModule.Register,
        StockTickerModule.Register,
        JiraModule.Register,
        GitHubModule.Register,
        GlitchTipModule.Register,
        TodoistModule.Register,
    ];
}
