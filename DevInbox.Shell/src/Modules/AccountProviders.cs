/*
 * Keeps a two-level registry of live source providers, keyed first by provider ID and then by
 * account ID, both compared ordinally. Apply passes the registry to every module while holding one
 * lock, and each module then calls Sync with its current accounts. Sync retires providers whose
 * accounts are gone, creates providers through the service container for new accounts, and
 * reconfigures every remaining provider. All and Find read the same registry under the same lock.
 */
using DevInbox.Core.Abstractions;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>The shell's one <see cref="IAccountProviders"/>: keeps one provider instance per provider ID and account.</summary>
public sealed class AccountProviders(IServiceProvider services,
                                     IEnumerable<ISourceModule> modules) : IAccountProviders
{
    private readonly Lock _lock = new();
    /// <summary>
    /// The outer key is the provider ID and the inner key is the account ID; once an outer entry is
    /// created it stays, even when its inner dictionary becomes empty.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, ISourceProvider>> _instances = new(StringComparer.Ordinal);

    public IReadOnlyCollection<ISourceProvider> All
    {
        get
        {
            using Lock.Scope _ = _lock.EnterScope();
            // Copies the providers into a new collection while the lock is held, so callers can
            // enumerate the result after the lock is released.
            return [.. _instances.Values.SelectMany(i => i.Values)];
        }
    }

    /// <summary>Reconciles every module against <paramref name="settings"/> — see <see cref="IAccountProviders.Apply"/>.</summary>
    public void Apply(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using Lock.Scope _ = _lock.EnterScope();
        foreach (ISourceModule module in modules)
        {
            // Sync takes no lock of its own; when a module calls it from here, it runs inside this
            // lock.
            module.SyncAccounts(settings, this);
        }
    }

    public ISourceProvider? Find(string providerId, string? accountId)
    {
        using Lock.Scope _ = _lock.EnterScope();
        return _instances.GetValueOrDefault(providerId)?.GetValueOrDefault(accountId!);
    }

    public void Sync<TProvider, TAccount>(string providerId,
                                          IEnumerable<TAccount> accounts,
                                          Func<TAccount, string> id,
                                          Action<TProvider, TAccount> configure,
                                          Action<TProvider> retire)
        where TProvider : class, ISourceProvider
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(configure);
        ArgumentNullException.ThrowIfNull(retire);

        if (!_instances.TryGetValue(providerId, out Dictionary<string, ISourceProvider>? byAccount))
        {
            byAccount = new Dictionary<string, ISourceProvider>(StringComparer.Ordinal);
            _instances[providerId] = byAccount;
        }

        // Duplicate account IDs collapse to the first account with that ID, so two accounts with
        // ID "a" produce one provider, configured from the first of them.
        Dictionary<string, TAccount> wanted = accounts
            .GroupBy(id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // ToList snapshots the stale keys first, because removing from byAccount while enumerating
        // its Keys would throw.
        foreach (string accountId in byAccount.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
        {
            retire((TProvider)byAccount[accountId]);
            byAccount.Remove(accountId);
        }

        foreach ((string accountId, TAccount account) in wanted)
        {
            if (!byAccount.TryGetValue(accountId, out ISourceProvider? provider))
            {
                // A new provider gets its constructor arguments from the service container; an
                // existing provider is kept and only reconfigured below.
                provider = ActivatorUtilities.CreateInstance<TProvider>(services);
                byAccount[accountId] = provider;
            }

            configure((TProvider)provider, account);
        }
    }
}
