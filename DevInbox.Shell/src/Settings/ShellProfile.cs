namespace DevInbox.Shell.Settings;

/// <summary>
/// Entry profile for the shell. Fixed at launch: the user chooses it from the tray icon
/// and the choice takes effect on the next start, so the whole run uses one profile —
/// a firehose provider runs either against live APIs or against generated data, never both.
/// </summary>
public sealed record ShellProfile(bool IsDemo);
