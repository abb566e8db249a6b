namespace DevInbox.Shell.Settings;

/// <summary>
/// Controls how items that just appeared stand out in every panel.
/// New items are always added at the top of the list; they are marked with a colored
/// edge and fade back to normal after a while (or once they scroll into view).
/// </summary>
public sealed class HighlightSettings
{
    /// <summary>
    /// How long an item stays highlighted once it is visible (seconds).
    /// 0 keeps the highlight until it is scrolled away past the top and back.
    /// </summary>
    public int ClearAfterVisibleSeconds { get; set; } = 10;

    /// <summary>Gentle pulse animation on the highlight edge.</summary>
    public bool Animate { get; set; } = true;
}
