using DevInbox.Core.Abstractions;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Infrastructure;

/// <summary>
/// The shell's <see cref="IProviderRegistry"/>: the per-account providers of
/// <see cref="AccountProviders"/> and the singleton providers registered in DI, with every
/// provider's <see cref="IChangeNotifier.SourcesChanged"/> raised again with the provider as sender.
/// </summary>
public sealed class ProviderRegistry(IEnumerable<ISourceProvider> singletons,
                                     AccountProviders accounts,
                                     ShellProfile profile) : IProviderRegistry
{
    private readonly IReadOnlyList<ISourceProvider> _singletons = [.. singletons];
    private readonly Lock _lock = new();
    private readonly Dictionary<IChangeNotifier, EventHandler<SourceChangedEventArgs>> _subscriptions =
        new(ReferenceEqualityComparer.Instance);

    public event EventHandler<SourceChangedEventArgs>? SourcesChanged;

    /// <summary>
    /// Builds, keeps or retires the account providers (not in the demo, whose entries never make
    /// accounts) and follows the change events of every provider there is now.
    /// </summary>
    public void Apply(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!profile.IsDemo)
        {
            accounts.Apply(settings);
        }

        var current = _singletons.Concat(accounts.All).OfType<IChangeNotifier>().ToHashSet<IChangeNotifier>(ReferenceEqualityComparer.Instance);
        using Lock.Scope _ = _lock.EnterScope();
        foreach (var gone in _subscriptions.Keys.Where(n => !current.Contains(n)).ToList())
        {
            gone.SourcesChanged -= _subscriptions[gone];
            _subscriptions.Remove(gone);
        }

        foreach (IChangeNotifier notifier in current)
        {
            if (!_subscriptions.ContainsKey(notifier))
            {
                // The provider itself is the sender: panels are matched to it by reference.
                EventHandler<SourceChangedEventArgs> handler = (_, e) => SourcesChanged?.Invoke(notifier, e);
                notifier.SourcesChanged += handler;
                _subscriptions[notifier] = handler;
            }
        }
    }

    public ISourceProvider? Resolve(PanelDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Find(definition.ProviderId, definition.AccountId);
    }

    /// <summary>
    /// The account's provider, else the singleton of that id (demo panels carry an account id
    /// but are served by their singleton).
    /// </summary>
    public ISourceProvider? Find(string providerId, string? accountId) =>
        (accountId is null ? null : accounts.Find(providerId, accountId))
        ?? _singletons.FirstOrDefault(p => p.Id == providerId);
}
