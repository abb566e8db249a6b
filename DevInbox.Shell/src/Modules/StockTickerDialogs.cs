/*
 * Opens the ticker panel dialog modally and returns ShowModal's result. YahooStockTickerProvider
 * is looked up as a concrete type with GetService on each call, so the view model gets null when
 * the container has no such registration.
 */
using DevInbox.Providers.YahooStockTicker;
using DevInbox.Shell.Settings;
using DevInbox.Shell.ViewModels;
using DevInbox.Shell.Views;
using DevInbox.Shell.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace DevInbox.Shell.Modules;

/// <summary>Ticker-panel editing dialog, shown modally from the shell.</summary>
internal sealed class StockTickerDialogs : IStockTickerDialogs
{
    private readonly IServiceProvider _services;

    public StockTickerDialogs(IServiceProvider services) => _services = services;

    public bool EditPanel(StockTickerPanelSettings panel, bool isNew) =>
        DialogService.ShowModal(new StockTickerPanelDialog(
            new StockTickerPanelDialogViewModel(panel, _services.GetService<YahooStockTickerProvider>(), isNew)));
}
