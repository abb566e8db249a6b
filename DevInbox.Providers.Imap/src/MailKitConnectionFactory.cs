using Microsoft.Extensions.Logging;
using System;

namespace DevInbox.Providers.Imap;

/// <summary>Production factory: a real <see cref="MailKitStore"/> per call, logging under its type name.</summary>
public sealed class MailKitConnectionFactory(ILoggerFactory loggers) : IMailConnectionFactory
{
    /// <summary>
    /// Each call builds a new store. The password is passed as a delegate that may return null, and
    /// the store decides when to call it.
    /// </summary>
    public IMailStore CreateStore(ImapAccountOptions options, Func<string?> password) =>
        new MailKitStore(options, password, loggers.CreateLogger<MailKitStore>());
}
