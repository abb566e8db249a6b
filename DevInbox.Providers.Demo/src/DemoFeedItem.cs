/*
 * Demo feed entry whose fields are fixed, except a mutable read flag and optional update time.
 */
namespace DevInbox.Providers.Demo;

internal sealed record DemoFeedItem(string Id, string FeedId, string FeedName, string Title,
    string Author, string Html, DateTimeOffset Published)
{
    public bool Read { get; set; }
    public DateTimeOffset? Updated { get; set; }
}
