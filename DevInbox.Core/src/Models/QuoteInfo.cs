using System.Globalization;

namespace DevInbox.Core.Models;

/// <summary>
/// One instrument's market snapshot — the quotes page's data, parked on the row it describes
/// (<see cref="WorkItem.Quote"/>) exactly like a mail row's attachment flag: one typed
/// presentation field for one view, null everywhere else.
/// <para/>
/// Everything here is market-provided — <see cref="Currency"/> is the instrument's quote
/// currency, never derived. Prices keep the <see cref="decimal"/> the source sent; how many
/// places are shown is <see cref="Decimals"/>.
/// <para/>
/// The precision rule lives here once, so every reader of these strings shows the same digits.
/// </summary>
public sealed record QuoteInfo(decimal Price, decimal Change, decimal ChangePercent, string Currency,
                               int Decimals = 2)
{
    /// <summary>-1 / 0 / +1 — the colour decision the grid paints a term from.</summary>
    public int Trend => Math.Sign(Change);

    /// <summary>The price on its own.</summary>
    public string PriceText => FormatNumber(Price);

    /// <summary>The price with its quote currency, when there is one.</summary>
    public string PriceWithCurrency
        => string.IsNullOrEmpty(Currency) ? PriceText : PriceText + " " + Currency;

    /// <summary>
    /// "▲ +5.00 (+1.69 %)" — the two change terms, signed and arrow-marked. Both show their
    /// magnitude with the trend's sign, so a rounding artifact can't put -0.00 % beside a
    /// neutral arrow.
    /// </summary>
    public string ChangeText
    {
        get
        {
            // The arrow and sign follow Change alone. A ChangePercent with the opposite sign, or a
            // nonzero percent beside a zero Change, still gets this arrow and sign.
            var (arrow, sign) = Trend switch
            {
                > 0 => ("▲", "+"),
                < 0 => ("▼", "−"),          // U+2212, not a hyphen
                _ => ("■", string.Empty),
            };
            // Magnitudes only — the sign comes from the trend.
            var percent = Math.Abs(ChangePercent).ToString("N2", CultureInfo.CurrentCulture);
            // The change uses the instrument's clamped Decimals, but the percent is always two
            // places. With Change -5, ChangePercent -1.69 and Decimals 4, this gives "▼ −5.0000
            // (−1.69 %)". A zero Change gives "■ 0.0000 (0.00 %)" with no sign at all.
            return $"{arrow} {sign}{FormatNumber(Math.Abs(Change))} ({sign}{percent} %)";
        }
    }

    /// <summary>One number at this instrument's grouping and 0..8 decimals — host culture, so a
    /// Dutch view reads 1.234,56.</summary>
    public string FormatNumber(decimal value)
        => value.ToString("N" + Math.Clamp(Decimals, 0, 8).ToString(CultureInfo.InvariantCulture),
                          CultureInfo.CurrentCulture);
}
