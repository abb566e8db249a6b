namespace DevInbox.Providers.Imap;

/// <summary>The per-folder status read on SELECT: UIDVALIDITY plus CONDSTORE's HIGHESTMODSEQ.</summary>
public sealed record FolderStatus(uint UidValidity, ulong? HighestModSeq);

/// <summary>Result of one folder probe: the message count, or a human-readable failure.</summary>
public sealed record FolderCheck(string Folder, int? MessageCount, string? Error);
