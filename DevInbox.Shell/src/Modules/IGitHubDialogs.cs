/*
 * Contracts for the GitHub module. One edits connection settings, and panel settings under a
 * connection id, through dialogs. The other tests a host with an optional token, counts something
 * at an address for a connection, and reads a token from gh's own stored login.
 */
using DevInbox.Providers.GitHub;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

/// <summary>GitHub 模块的对话框入口。</summary>
public interface IGitHubDialogs
{
    bool EditConnection(GitHubSettings github);
    bool EditPanel(GitHubPanelSettings panel, string connectionId, bool isNew);
}

public interface IGitHubConnector
{
    /// <summary>
    /// 只验证连接。
    /// </summary>
    Task<GitHubConnectionInfo> TestAsync(string host, string? token, CancellationToken ct);
    Task<int> CountAsync(string connectionId, string address, CancellationToken ct = default);

    /// <summary>
    /// 从 gh 自己的登录态读令牌（没有读到则为 <c>null</c>）。
    /// </summary>
    Task<string?> TokenFromGitHubCliAsync(string? host, CancellationToken ct);
}
