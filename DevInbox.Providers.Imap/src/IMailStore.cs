using MimeKit;

namespace DevInbox.Providers.Imap;

/// <summary>
/// IMAP 操作面。同時に 1 コマンドのみ発行する — 同期ファサードが区間ロックで直列化する前提。
/// 直列化はファサード (ImapProvider) が担い、実装は
/// コマンド単位の隔離は行う。RunIdleAsync のみ別接続で実行する (ファサード側が管理)。
/// asyncio imap.py の IMAPStore の各メソッドに対応。
/// </summary>
public interface IMailStore : IAsyncDisposable
{
    /// <summary>フォルダを選択し UIDVALIDITY / UIDNEXT / 件数を返す (asyncio の open_folder)。</summary>
    Task<FolderStatus> OpenFolderAsync(string folder, CancellationToken ct);

    /// <summary>フォルダ内の全 UID（昇順、読み取り専用。初回同期の既存メール取込用）。</summary>
    Task<IReadOnlyList<uint>> SearchAllUidsAsync(string folder, CancellationToken ct);

    /// <summary>UID 群のヘッダー (BODY[HEADER] + INTERNALDATE) を取得する (asyncio の fetch_headers)。</summary>
    Task<IReadOnlyList<MailHeader>> FetchHeadersAsync(string folder, IReadOnlyList<uint> uids, CancellationToken ct);

    /// <summary>UID 群の本文プレビューを取得する (asyncio の fetch_previews、40 語で切る)。</summary>
    Task<IReadOnlyDictionary<uint, string>> FetchPreviewsAsync(string folder, IReadOnlyList<uint> uids, CancellationToken ct);

    /// <summary>UID 群の既読状態を取得する。changedSince は CONDSTORE の HIGHESTMODSEQ (null なら指定なし)。</summary>
    Task<IReadOnlyDictionary<uint, bool>> FetchSeenFlagsAsync(string folder, IReadOnlyList<uint> uids, ulong? changedSince, CancellationToken ct);

    /// <summary>単一 UID のフルメッセージを取得する (asyncio の get_parsed_message)。</summary>
    /// <exception cref="MailKit.MessageNotFoundException">サーバーが当該 UID を返せなかった場合。</exception>
    Task<MimeMessage> GetMessageAsync(string folder, uint uid, CancellationToken ct);

    /// <summary>既読 (+\Seen) / 未読 (-\Seen) にする (asyncio の set_seen)。</summary>
    Task SetSeenAsync(string folder, uint uid, bool seen, CancellationToken ct);

    /// <summary>ゴミ箱フォルダを特定する (RFC 6154 \Trash → INBOX 直下の \Trash フラグ)。見つからなければ null。asyncio の find_trash_folder。</summary>
    Task<string?> FindTrashFolderAsync(CancellationToken ct);

    /// <summary>UID を targetFolder に移動する (asyncio の move_to)。サーバーが UID MOVE を公告していれば MOVE、なければ COPY + \Deleted + EXPUNGE にフォールバック。</summary>
    Task MoveAsync(string folder, uint uid, string targetFolder, CancellationToken ct);

    /// <summary>UID を完全に削除する (asyncio の delete_permanently = UID EXPUNGE)。</summary>
    Task DeletePermanentlyAsync(string folder, uint uid, CancellationToken ct);

    /// <summary>
    /// 選択中フォルダで IDLE し、変化（更新なし相当のタイムアウト等は無視し、EXISTS/EXPUNGE/FETCH）が
    /// 来たら onChange を呼ぶ。ct でキャンセルするまで戻らない。asyncio の idle_watch (aioimaplib の
    /// IDLE、timeout 720 秒) に対応するが、MailKit の IdleClient は自身の接続に他コマンドを発行できないため、
    /// 常設専用接続 (ファサードが管理する) で呼ぶこと。重複 change 通知の間引きは呼び出し側
    /// (asyncio の _wait_for_change と同様、ファサードが 0.5 秒窓で間引く)。
    /// </summary>
    Task RunIdleAsync(string folder, Action onChange, CancellationToken ct);

    /// <summary>追加フォルダで LIST と EXAMINE の可否を調べる (asyncio の imap_client.test)。</summary>
    Task<IReadOnlyList<FolderCheck>> TestAsync(IReadOnlyList<string> folders, CancellationToken ct);
}

/// <summary>IMAP 接続方式 (SourceConfig.MailTls)。</summary>
public enum MailTls
{
    /// <summary>暗黙 TLS (IMAPS、通常 993)。asyncio の use_tls。</summary>
    SslOnConnect,

    /// <summary>平文接続して STARTTLS で昇格。asyncio の starttls。</summary>
    StartTls,
}
