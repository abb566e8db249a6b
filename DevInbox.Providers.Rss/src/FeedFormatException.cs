/*
 * Exception whose message and optional inner exception go straight to Exception.
 */
namespace DevInbox.Providers.Rss;

public sealed class FeedFormatException : Exception
{
    public FeedFormatException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
