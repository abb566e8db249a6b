using DevInbox.Providers.GlitchTip;

namespace DevInbox.Shell.Modules;

/// <summary>One GlitchTip account, and the panel-count reads done on its behalf.</summary>
public interface IGlitchTipConnector
{
    /// <summary>
    /// Takes URL and token directly, unlike the calls keyed by connection id.
    /// </summary>
    Task<IReadOnlyList<GlitchTipOrganization>> TestAsync(string baseUrl, string token, CancellationToken ct = default);

    Task<IReadOnlyList<GlitchTipProject>> GetProjectsAsync(string connectionId, CancellationToken ct = default);

    Task<int> CountAsync(string connectionId, string address, CancellationToken ct = default);
}
