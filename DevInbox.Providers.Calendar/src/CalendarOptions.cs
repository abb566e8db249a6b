using System.Diagnostics.CodeAnalysis;

namespace DevInbox.Providers.Calendar;

/// <summary>Limits for calendar requests, and where a calendar's URL is kept.</summary>
public sealed class CalendarOptions
{
    /// <summary>Time allowed for one request, headers and body.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>A larger body is refused (5 MiB).</summary>
    public long MaxDownloadBytes { get; init; } = 5L * 1024 * 1024;

    /// <summary>
    /// Credential key under which a calendar's URL is stored: <c>calendar:&lt;id&gt;</c>. The URL is
    /// the secret, so it lives in the credential store, never in the settings.
    /// </summary>
    public static string CredentialKeyFor(string calendarId) => "calendar:" + calendarId;

    /// <summary>Trims the text and accepts it only as an absolute http or https URL.</summary>
    public static bool TryNormalizeUrl(string? text, [NotNullWhen(true)] out Uri? url)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
        {
            url = parsed;
            return true;
        }

        url = null;
        return false;
    }
}
