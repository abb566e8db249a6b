namespace DevInbox.Providers.GlitchTip;

/// <summary>
/// GlitchTip rejected the stored token.
/// Recoverable: the UI prompts to (re)connect rather than showing a generic failure.
/// </summary>
public sealed class GlitchTipAuthenticationException : Exception
{
    /// <summary>
    /// Kept as a separate type so callers can catch a rejected token apart from other failures.
    /// </summary>
    public GlitchTipAuthenticationException(string message) : base(message) { }
}

/// <summary>Any other GlitchTip API failure.</summary>
public sealed class GlitchTipException : Exception
{
    public GlitchTipException(string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        // Null when the failure did not come with an HTTP status.
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}
