/*
 * Holds one stock ticker panel's mutable settings with defaults. Each new instance gets an Id of
 * "stk-" plus eight hex characters.
 */
namespace DevInbox.Shell.Settings;

public sealed class StockTickerPanelSettings : IPanelSettings
{
    public string Id { get; set; } = "stk-" + Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = string.Empty;
    public List<string> Symbols { get; set; } = new();
    public int RefreshSeconds { get; set; } = 60;
    public int Speed { get; set; } = 60;
    public List<FilterTabSettings> FilterTabs { get; set; } = new();
}
