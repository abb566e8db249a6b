/*
 * Holds GlitchTip defaults, accessors for the GlitchTipConnections settings section, and the
 * connector used by the connection dialogs. The connector tests a parsed base URL and token on the
 * injected provider. It routes project listing and counting to the provider registered for a
 * connection id and throws when none is found.
 */
namespace DevInbox.Shell.Modules;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Models;
using DevInbox.Providers.GlitchTip;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

/// <summary>
/// Values start at these initializers and keep them unless the bound configuration overrides them.
/// </summary>
public sealed class GlitchTipDefaults
{
    public int TimeoutSeconds { get; set; } = 30;

    public int DefaultRefreshMinutes { get; set; } = 5;

    public int DefaultMaxItems { get; set; } = 100;
}

public static class GlitchTipSettingsExtensions
{
    public static List<GlitchTipSettings> GlitchTipConnections(this UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.Section<List<GlitchTipSettings>>("GlitchTipConnections");
    }

    /// <summary>
    /// Returns the first connection that owns a panel with this id, or null when none does.
    /// </summary>
    public static GlitchTipSettings? GlitchTipConnectionOf(this UserSettings settings, string panelId)
    {
        return settings.GlitchTipConnections()
            .Find(g => g.Panels.Exists(p => p.Id == panelId));
    }
}

internal sealed class GlitchTipConnector : IGlitchTipConnector
{
    private readonly GlitchTipProvider _tester;
    private readonly IAccountProviders _accounts;
    private readonly IOptions<GlitchTipDefaults> _options;

    public GlitchTipConnector(GlitchTipProvider tester, IAccountProviders accounts, IOptions<GlitchTipDefaults> options)
    {
        _tester = tester;
        _accounts = accounts;
        _options = options;
    }

    public Task<IReadOnlyList<GlitchTipOrganization>> TestAsync(string baseUrl, string token, CancellationToken ct)
    {
        // An address that does not parse throws ArgumentException, and the parser's own error
        // output is discarded.
        if (!GlitchTipOptions.TryParseUrl(baseUrl, out var parsed, out _))
        {
            throw new ArgumentException("Invalid GlitchTip address.");
        }

        // The test runs on the injected provider with freshly built options, independent of any
        // configured connection.
        return _tester.TestConnectionAsync(GlitchTipModule.ToGlitchTipOptions(parsed, string.Empty, _options.Value), token, ct);
    }

    public Task<IReadOnlyList<GlitchTipProject>> GetProjectsAsync(string connectionId, CancellationToken ct)
    {
        return Connection(connectionId).GetProjectsAsync(ct);
    }

    public Task<int> CountAsync(string connectionId, string address, CancellationToken ct)
    {
        return Connection(connectionId).CountAsync(address, ct);
    }

    /// <summary>
    /// Shared lookup for the per-connection calls: a missing provider, or one of another type under
    /// "glitchtip", becomes InvalidOperationException.
    /// </summary>
    private GlitchTipProvider Connection(string connectionId)
    {
        var provider = _accounts.Find("glitchtip", connectionId) as GlitchTipProvider;
        return provider ?? throw new InvalidOperationException("The GlitchTip connection is not configured.");
    }
}
