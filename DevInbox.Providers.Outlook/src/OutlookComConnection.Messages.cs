/*
 * Reads an Outlook mail item through late-bound COM calls and builds an OutlookMessage from it.
 * WithItem looks up an item by entry ID and optional store ID using the namespace's GetItemFromID,
 * passes it to a callback, and releases it once the callback finishes, even if it throws.
 * ReadMessage is a callback of that kind. It wraps most property reads in Try, treats a null
 * result as missing, and supplies fallbacks for those cases.
 */
using DevInbox.Core.Models;

namespace DevInbox.Providers.Outlook;

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable
{
    /// <summary>
    /// The item is released as soon as work returns, so work must copy out whatever it needs and
    /// must not keep or return the raw COM object.
    /// </summary>
    private T WithItem<T>(string entryId, string? storeId, Func<object, T> work)
    {
        // startOutlook is false, so this never asks to start the client.
        Connect(startOutlook: false);
        var item = Namespace.GetType().InvokeMember(
            "GetItemFromID",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod,
            null,
            Namespace,
            [entryId, storeId]);
        try { return work(item); } finally { Release(item); }
    }

    private OutlookMessage ReadMessage(object item)
    {
        // A missing subject becomes an empty string, so the message never carries a null subject.
        var subject = Try(() => (string)item.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []))
                      ?? string.Empty;
        var senderName = Try(() => (string)item.GetType().InvokeMember("SenderName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
        // The SMTP sender address is read first through the PropertyAccessor with PrSenderSmtp.
        var sender = Try(() =>
        {
            var accessor = item.GetType().InvokeMember("PropertyAccessor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []);
            return (string)accessor!.GetType().InvokeMember("GetProperty", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod, null, accessor, [PrSenderSmtp]);
        });
        // Fallback: SenderEmailAddress is kept only if it contains '@'. A value without '@' leaves
        // sender null, and the display name alone then feeds OutlookProvider.Sender.
        if (string.IsNullOrWhiteSpace(sender))
        {
            var e = Try(() => (string)item.GetType().InvokeMember("SenderEmailAddress", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
            sender = e is not null && e.Contains('@', StringComparison.Ordinal) ? e : null;
        }

        // The date comes from ReceivedTime first, then CreationTime, and is
        // DateTimeOffset.MinValue if LocalDate yields null for both.
        var date = LocalDate(Try(() => item.GetType().InvokeMember("ReceivedTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, [])))
                   ?? LocalDate(Try(() => item.GetType().InvokeMember("CreationTime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, [])))
                   ?? DateTimeOffset.MinValue;
        var format = Try(() => (int?)item.GetType().InvokeMember("BodyFormat", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
        // HTMLBody is skipped only when the format equals OlFormatPlain. If the format read fails,
        // the null becomes 0 before that comparison.
        var html = format.GetValueOrDefault() == OlFormatPlain ? null : Try(() => (string)item.GetType().InvokeMember("HTMLBody", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
        var text = Try(() => (string)item.GetType().InvokeMember("Body", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
        var attachments = new List<OutlookAttachment>();
        // ReadAttachment fills this map and also receives the HTML body. Its keys ignore case.
        var inline = new Dictionary<string, OutlookInlineImage>(StringComparer.OrdinalIgnoreCase);
        var collection = Try(() => item.GetType().InvokeMember("Attachments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []));
        if (collection is not null)
        {
            try
            {
                var count = (int)collection.GetType().InvokeMember("Count", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, collection, [])!;
                // The COM collection is indexed from 1 to count. A count of 0 skips the loop, and
                // an exception from Count or Item is not caught here, so it ends the whole read
                // after the collection is released.
                for (var i = 1; i <= count; i++)
                {
                    var attachment = collection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod, null, collection, [i]);
                    // Each attachment is released right after ReadAttachment, whether or not that
                    // call throws.
                    try { attachments.Add(ReadAttachment(attachment, i, html, inline)); } finally { Release(attachment); }
                }
            }
            finally { Release(collection); }
        }

        // A null combined sender becomes an empty string. The raw To and CC strings are split by
        // Recipients.
        return new OutlookMessage(subject, OutlookProvider.Sender(senderName, sender) ?? string.Empty, Recipients(Try(() => (string)item.GetType().InvokeMember("To", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []))),
            Recipients(Try(() => (string)item.GetType().InvokeMember("CC", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, item, []))), date, html, text, attachments)
        {
            InlineImages = inline,
        };
    }
}
