/*
 * Reads attachments from Outlook COM items into attachment records and copies out the bytes of
 * inline images that the HTML body references by content id, collecting them in a dictionary the
 * caller supplies. ReadAttachment gathers each value through Try, which turns COM and binder
 * failures into defaults. It passes qualifying images to AttachmentContent, which uses the binary
 * property or falls back to a temporary file that is read back and deleted. Static helpers parse
 * bracketed message ids, semicolon recipient lists and COM dates.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Text;
using Microsoft.Extensions.Logging;

namespace DevInbox.Providers.Outlook;

public sealed partial class OutlookComConnection : IOutlookConnection, IDisposable
{
    private OutlookAttachment ReadAttachment(
        object attachment,
        int index,
        string? html,
        Dictionary<string, OutlookInlineImage> images)
    {
        // The name falls back from FileName to DisplayName to a localized generic word, so
        // fileName is never null.
        var fileName = Try<string>(() => (string)((dynamic)attachment).FileName!)
            ?? Try<string>(() => (string)((dynamic)attachment).DisplayName!)
            ?? UiText.Pick("anhang", "attachment");
        // Size is null when the read fails, and a null size does not block extraction below.
        long? size = Try<int?>(() => (int?)((dynamic)attachment).Size!);
        var contentId = Try<string>(() =>
                (string)((dynamic)attachment).PropertyAccessor.GetProperty(PrAttachContentId))
            ?.Trim()
            .Trim('<', '>');
        // For example " <img1@host> " becomes "img1@host", while a blank value becomes null.
        contentId = string.IsNullOrWhiteSpace(contentId) ? null : contentId;

        // Only images the message actually embeds are extracted. A plain attachment, or an inline
        // image the body never references, would otherwise be copied out on every viewed message.
        if (contentId is not null
            && html is not null
            && html.Contains("cid:" + contentId, StringComparison.OrdinalIgnoreCase)
            && Try<int?>(() => (int?)((dynamic)attachment).Type!) == OlByValue
            && (size is null || size <= MaxInlineImageBytes))
        {
            var mimeType = Try<string>(() => (string)((dynamic)attachment).PropertyAccessor.GetProperty(
                    PrAttachMimeTag));
            // The MIME tag property wins; without it the type comes from the extension, and an
            // unknown or non-image type skips extraction.
            mimeType = string.IsNullOrWhiteSpace(mimeType) ? ImageMimeType(fileName) : mimeType.Trim();
            if (mimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
            {
                try
                {
                    // Images are keyed by content id, so a later attachment with the same id
                    // replaces an earlier one.
                    images[contentId] = new OutlookInlineImage(mimeType, AttachmentContent(attachment));
                }
                catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
                {
                    // Only the exception type is logged, and the attachment record is still
                    // returned without the image.
                    _logger.LogInformation("Inline image skipped: {Error}", ex.GetType().Name);
                }
            }
        }

        return new OutlookAttachment(index, fileName, size, contentId);
    }

    private byte[] AttachmentContent(object attachment)
    {
        if (Try<int?>(() => (int?)((dynamic)attachment).Type!) == OlByValue)
        {
            // The in-memory path is taken only for by-value attachments whose data property comes
            // back as a byte array; anything else goes through a file.
            if (Try<object?>(() => ((dynamic)attachment).PropertyAccessor.GetProperty(
                    PrAttachDataBin)) is byte[] content)
            {
                return content;
            }
        }

        var extension = System.IO.Path.GetExtension(Try<string>(() => (string)((dynamic)attachment).FileName!)
            ?? string.Empty);
        // GetExtension keeps the dot, so "report.pdf" yields ".pdf", while no extension or one
        // longer than ten characters falls back to ".bin".
        if (extension.Length == 0 || extension.Length > 10
                                  || extension.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
        {
            // A network-controlled filename must not become a path component unchecked.
            extension = ".bin";
        }

        Directory.CreateDirectory(_tempDirectory);
        // The "N" format gives 32 hex digits, so each call gets its own file name and concurrent
        // reads cannot collide.
        var path = System.IO.Path.Combine(_tempDirectory, "outlook-" + Guid.NewGuid().ToString("N") + extension);
        try
        {
            ((dynamic)attachment).SaveAsFile(path);
            return File.ReadAllBytes(path);
        }
        finally
        {
            // The delete runs whether saving or reading failed, and a failed delete is logged
            // instead of hiding the original exception.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    "Temporary attachment file could not be deleted: {Error}",
                    ex.GetType().Name);
            }
        }
    }

    // RFC 5322 headers wrap ids in angle brackets, often across a space-separated list.
    [GeneratedRegex(@"<([^<>\s]+)>", RegexOptions.None, 1000)]
    private static partial Regex AngleId();

    internal static string? NormalizeId(string? id)
        => string.IsNullOrWhiteSpace(id) ? null : id.Trim().Trim('<', '>');

    /// <summary>
    /// For example "&lt;a@x&gt; &lt;b@y&gt;" yields ["a@x", "b@y"]; text outside brackets is
    /// ignored and the match times out after 1000 ms.
    /// </summary>
    internal static IReadOnlyList<string> References(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : AngleId().Matches(value).Select(m => m.Groups[1].Value).Where(v => v.Length > 0).ToList();

    /// <summary>
    /// For example "a; b;;" yields ["a", "b"].
    /// </summary>
    internal static IReadOnlyList<string> Recipients(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Years outside 1602 to 4499 yield null, and the value is read as local time.
    /// </summary>
    internal static DateTimeOffset? LocalDate(object? value)
        => value is DateTime date
           && date.Year is > 1601 and < 4500
            ? new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Local))
            : null;

    private static string? ImageMimeType(string fileName) => System.IO.Path.GetExtension(fileName).ToUpperInvariant() switch
    {
        ".PNG" => "image/png",
        ".JPG" or ".JPEG" => "image/jpeg",
        ".GIF" => "image/gif",
        ".BMP" => "image/bmp",
        ".WEBP" => "image/webp",
        _ => null
    };

    // An attachment without a real stream raises on most properties that exist anyway, so every
    // optional read in here has to be able to come back empty. A read through InvokeMember gets
    // the COM error wrapped in a TargetInvocationException.
    private static T? Try<T>(Func<T?> read)
    {
        // Exceptions outside this list still propagate, and a TargetInvocationException counts
        // only when it wraps a COMException.
        try { return read(); }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or InvalidCastException or System.Reflection.TargetInvocationException { InnerException: COMException })
        {
            return default;
        }
    }

    private static void Release(object? com)
    {
        // Null and non-COM objects are ignored.
        if (com is not null && Marshal.IsComObject(com))
        {
            Marshal.ReleaseComObject(com);
        }
    }

    private sealed record FolderRef(
        string EntryId,
        string StoreId,
        string Name,
        bool? IsDeletedItems);
}
