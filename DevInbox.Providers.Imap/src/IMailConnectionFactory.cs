namespace DevInbox.Providers.Imap;

/// <summary>
/// Factory: (IMAP)接続設定 → 接続済みストア。ソースの取得要求ごとに呼ばれる
/// 呼び出し側が Dispose する。asyncio の
/// ImapConnectionFactory (connect → login → aclose) に対応。
/// </summary>
public interface IMailConnectionFactory
{
    /// <summary>接続を確立してログインしたストアを返す。</summary>
    /// <param name="options">サーバー名・TLS モード・ユーザー名など (パスワード以外)。</param>
    /// <param name="password">資格情報解決済みのパスワード (資格情報ストアからの取得は IMAP 依存を避けるためソース側で行う)。</param>
    /// <exception cref="MailAuthenticationException">認証失敗。</exception>
    /// <exception cref="System.IO.IOException">ネットワーク等の一時障害。</exception>
    IMailStore CreateStore(ImapAccountOptions options, Func<string?> password);
}
