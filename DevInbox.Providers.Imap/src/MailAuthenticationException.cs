using System;

namespace DevInbox.Providers.Imap;

/// <summary>
/// The server refused the login credentials. Distinct from a network failure so the provider can
/// surface an actionable "check your username/password" message instead of retrying blindly.
/// </summary>
public sealed class MailAuthenticationException(string message, Exception? inner = null)
    : Exception(message, inner);
