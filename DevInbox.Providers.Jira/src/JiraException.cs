using System;

namespace DevInbox.Providers.Jira;

/// <summary>The Jira call failed because of a transport or server problem.</summary>
public sealed class JiraException : Exception
{
    public JiraException(string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}

/// <summary>The credentials were wrong, expired, or revoked. The caller should re-prompt.</summary>
public sealed class JiraAuthenticationException : Exception
{
    /// <summary>
    /// Carries no status code or inner exception; callers tell auth failures apart from
    /// JiraException by type alone.
    /// </summary>
    public JiraAuthenticationException(string message) : base(message)
    {
    }
}
