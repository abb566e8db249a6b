using DevInbox.Core.Abstractions;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Infrastructure;

/// <summary>按账户维度管理登记过的服务商连接实例。</summary>
public interface IProviderRegistry
{
    event EventHandler<SourceChangedEventArgs>? SourcesChanged;
    void Apply(UserSettings settings);
    /// <summary>
    /// Resolve and Find may return null. Callers must handle a panel or account with no provider.
    /// </summary>
    ISourceProvider? Resolve(PanelDefinition definition);
    /// <summary> 按 providerId 和 accountId 查找 </summary>
    ISourceProvider? Find(string providerId, string? accountId);
}

public interface IAccountProviders
{
    void Apply(UserSettings settings);
    /// <summary> 按 providerId 和 accountId 查找 </summary>
    ISourceProvider? Find(string providerId, string accountId);
    IReadOnlyCollection<ISourceProvider> All { get; }
}
