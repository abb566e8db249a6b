namespace DevInbox.Shell.Controls;

/// <summary>
/// The one switch for the shell's small animations (row fades, the ticker's scrolling). The main
/// window sets it from the user's highlight settings; controls read it when they next animate.
/// </summary>
public static class UiAnimations
{
    /// <summary>Whether animations run; on until the settings say otherwise.</summary>
    public static bool Enabled { get; private set; } = true;

    /// <summary>Takes the user's animation setting.</summary>
    public static void Configure(bool animate) => Enabled = animate;
}
