/*
 * Defines a sealed exception that carries a message and an optional inner exception.
 */
namespace DevInbox.Providers.Rss;

public sealed class ArticleException(string message, Exception? inner = null) : Exception(message, inner);
