namespace DevInbox.Providers.YahooStockTicker;

/// <summary>Die Kursabfrage ist fehlgeschlagen; die Meldung ist für die Anzeige gedacht.</summary>
public sealed class StockQuoteException(string message, Exception? inner = null) : Exception(message, inner);
