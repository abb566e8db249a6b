/*
 * Holds editable copies of a stock ticker panel's fields, with the number fields kept as text, and
 * writes them back to the panel only when they all pass validation. The test command builds a
 * throwaway source from the typed symbols and queries the provider once. It then turns the result
 * into one status line per symbol.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Providers.YahooStockTicker;
using DevInbox.Shell.Infrastructure;
using DevInbox.Shell.Modules;
using DevInbox.Shell.Settings;

namespace DevInbox.Shell.ViewModels;

/// <summary>
/// ViewModel for the Yahoo stock panel editor. Editing happens on a draft
/// panel; <see cref="Apply" /> validates and commits it. <see cref="Test" />
/// fetches the symbols once against the loaded provider without committing,
/// so the symbol list can be checked before saving.
/// </summary>
public sealed partial class StockTickerPanelDialogViewModel : ObservableObject
{
    /// <summary>
    /// Only Apply writes to this panel, and only after every check passes; until then edits live in
    /// the observable fields.
    /// </summary>
    private readonly StockTickerPanelSettings _panel;
    private readonly ISourceProvider? _provider;


    [ObservableProperty] private string _name;
    /// <summary>
    /// Each edit re-evaluates CanTest, so the test command becomes available as soon as the symbol
    /// text is non-blank.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestCommand))] private string _symbolsText;
    [ObservableProperty] private string _refreshSeconds;
    [ObservableProperty] private int _speed;
    [ObservableProperty] private string? _testResult;

    public StockTickerPanelDialogViewModel(StockTickerPanelSettings panel, ISourceProvider? provider,
        bool isNew)
    {
        ArgumentNullException.ThrowIfNull(panel);
        _panel = panel;
        _provider = provider;
        IsNew = isNew;
        _name = panel.Name;
        _symbolsText = string.Join(", ", panel.Symbols);
        _refreshSeconds = panel.RefreshSeconds.ToString(CultureInfo.CurrentCulture);
        // Speed is clamped to 10–400 here and again in Apply, so a stored 500 is shown and saved
        // as 400.
        _speed = Math.Clamp(panel.Speed, 10, 400);
    }

    public bool IsNew { get; }

    public string Heading => IsNew ? L.T("StockTicker_TitleNew") : L.T("StockTicker_TitleEdit");

    private bool CanTest() => _provider != null && !string.IsNullOrWhiteSpace(SymbolsText);

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task Test()
    {
        // Any rejected symbol ends the test before the provider is called.
        var symbols = StockSymbols.Parse(SymbolsText, out var rejected);
        if (rejected.Count > 0)
        {
            TestResult = "⚠ " + L.F("StockTicker_InvalidSymbols", string.Join(", ", rejected));
            return;
        }

        TestResult = L.T("StockTicker_Testing");
        // Each symbol is used as all three parts of its SourceRef, which is why results are
        // matched below by item Id equal to the symbol.
        var source = new PanelSource("test", "stockticker",
            symbols.Select(s => new SourceRef(s, s, s)).ToArray(), 200);
        // The command runs only when CanTest found a provider.
        var result = await _provider!.QueryAsync(source, FilterDefinition.All, CancellationToken.None);

        TestResult = string.Join(Environment.NewLine, symbols.Select(symbol =>
        {
            var item = result.Items.FirstOrDefault(i => i.Id == symbol);
            var quote = item?.Quote;
            if (quote is null)
                return "⚠ " + symbol + ": " + result.Errors.FirstOrDefault(e => e.SourceId == symbol)?.Message;
            return $"✓ {symbol}  {quote.PriceWithCurrency}  {quote.ChangeText}"
                + (item!.Author is null ? string.Empty : "  · " + item.Author);
        }));
    }

    /// <summary>
    /// Validates the draft and commits it. Returns the error message, or
    /// <c>null</c> when the panel is ready.
    /// </summary>
    public string? Apply()
    {
        if (string.IsNullOrWhiteSpace(Name))
            return L.T("CalendarPanel_NameRequired");

        var symbols = StockSymbols.Parse(SymbolsText, out var rejected);
        if (rejected.Count > 0)
            return L.F("StockTicker_InvalidSymbols", string.Join(", ", rejected));
        if (symbols.Count == 0)
            return L.T("StockTicker_SymbolRequired");

        // Refresh text is parsed with the same current culture used to display it; for example,
        // "0" fails when below MinRefreshSeconds.
        if (!int.TryParse(RefreshSeconds, NumberStyles.Integer, CultureInfo.CurrentCulture, out var seconds)
            || seconds < StockTickerModule.MinRefreshSeconds)
            return L.F("StockTicker_RefreshInvalid", StockTickerModule.MinRefreshSeconds);

        // The name is trimmed only on commit; the edit field keeps its spaces.
        _panel.Name = Name.Trim();
        _panel.Symbols = [.. symbols];
        _panel.RefreshSeconds = seconds;
        _panel.Speed = Math.Clamp(Speed, 10, 400);
        return null;
    }
}
