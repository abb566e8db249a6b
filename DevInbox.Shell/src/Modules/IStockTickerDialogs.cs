/*
 * Edits a stock ticker panel's settings, and the caller passes an isNew flag.
 */
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.Modules;

public interface IStockTickerDialogs
{
    bool EditPanel(StockTickerPanelSettings panel, bool isNew);
}
