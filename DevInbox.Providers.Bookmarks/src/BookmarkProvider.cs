namespace DevInbox.Providers.Bookmarks;

using System.Text.RegularExpressions;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Text;

/// <summary>Provides bookmark panel sources from explicitly configured web URLs.</summary>
public sealed partial class BookmarkProvider : ISourceProvider
{
    /// <summary>Identifier of the bookmark provider. This name is stored in panel configurations and must not change.</summary>
    public const string ProviderId = "bookmarks";

    /// <inheritdoc />
    public string Id => ProviderId;

    /// <inheritdoc />
    public string DisplayName => UiText.Pick("Lesezeichen", "Bookmarks");

    /// <inheritdoc />
    public ProviderKind Kind => ProviderKind.Bookmark;

    /// <inheritdoc />
    public FilterSchema FilterSchema => FilterSchema.Bookmark;

    /// <inheritdoc />
    public Task<QueryResult> QueryAsync(PanelSource source, FilterDefinition filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);

        List<WorkItem> items = [];
        List<SourceError> errors = [];
        // An invalid address adds an error for that source without stopping the others.
        foreach (var bookmark in source.Sources)
        {
            if (TryNormalizeUrl(bookmark.Address, out var url))
            {
                items.Add(ToWorkItem(bookmark, url!));
            }
            else
            {
                errors.Add(new SourceError(bookmark.Id, bookmark.Name,
                    UiText.Pick("Keine gültige http(s)-Adresse.", "Not a valid http(s) address.")));
            }
        }

        return Task.FromResult(new QueryResult(items, errors));
    }

    /// <inheritdoc />
    public Task<ItemDetail> GetDetailAsync(WorkItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);

        List<DetailField> fields = [];
        // Fields are added only when they have a value, so no empty rows appear.
        if (item.Folder.Count > 0)
        {
            fields.Add(new DetailField("Folder", FolderText(item.Folder)));
        }

        if (item.Url is not null)
        {
            fields.Add(new DetailField("Website", item.Url));
        }

        return Task.FromResult(new ItemDetail(item, fields, null, string.Empty));
    }

    /// <inheritdoc />
    public Task<ProviderHealth> CheckHealthAsync(PanelSource source, CancellationToken ct)
    {
        return Task.FromResult(ProviderHealth.Ok);
    }

    /// <summary>
    /// Normalizes a bookmark address: entries without <c>://</c> become <c>https://</c>; such
    /// addresses that carry a scheme other than <c>http</c>/<c>https</c> (for example
    /// <c>javascript:</c>) are rejected.
    /// </summary>
    public static bool TryNormalizeUrl(string? text, out Uri? url)
    {
        url = null;
        // Null, empty or blank text fails and leaves url null.
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            if (OtherScheme().IsMatch(value))
            {
                return false;
            }

            value = "https://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var candidate)
            || (candidate.Scheme != Uri.UriSchemeHttps && candidate.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(candidate.Host))
        {
            return false;
        }

        url = candidate;
        return true;
    }

    /// <summary>Joins the folder path of an imported bookmark for display.</summary>
    public static string FolderText(IReadOnlyList<string> folder)
    {
        // ["Dev", "Docs"] gives "Dev / Docs"; an empty list gives an empty string.
        return string.Join(" / ", folder);
    }

    /// <summary>
    /// SearchText holds the folder names and the URL, so either one finds the bookmark. Without a
    /// folder, SourceName stays null.
    /// </summary>
    private static WorkItem ToWorkItem(SourceRef bookmark, Uri url)
    {
        // Bookmarks have no last-changed date, so a fixed epoch is used instead of the current time.
        return new WorkItem(
            ProviderId,
            bookmark.Id,
            bookmark.Id,
            string.IsNullOrWhiteSpace(bookmark.Name) ? url.Host : bookmark.Name,
            DateTimeOffset.UnixEpoch,
            null,
            url.AbsoluteUri,
            true,
            [])
        {
            Folder = bookmark.Folder,
            SourceName = bookmark.Folder.Count > 0 ? FolderText(bookmark.Folder) : null,
            Preview = url.AbsoluteUri,
            SearchText = string.Join(' ', bookmark.Folder.Append(url.AbsoluteUri))
        };
    }

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9+.\\-]*:(?!\\d)")]
    private static partial Regex OtherScheme();
}
