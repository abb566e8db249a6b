/*
 * Tests the core pieces directly. Filter tabs match on keywords, unread state, age and source. The
 * seen tracker persists through the JSON state store and classifies items as new or changed
 * against the saved state. The state store writes one file per key. Reply threading follows
 * headers and subjects, and HTML is converted to plain text. The file-based tests each use a
 * unique temporary folder and delete it afterwards.
 */
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Abstractions;
using DevInbox.Core.Persistence;
using DevInbox.Core.Text;
using DevInbox.Core.Tracking;
using Microsoft.Extensions.Logging.Abstractions;

namespace DevInbox.Tests.Core;

public class CoreTests
{
    /// <summary>
    /// The fixed reference time passed to Matches, so age filters do not depend on the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The timestamp is daysAgo days before Now, the source defaults to inbox, and Updated is what
    /// the tracker compares for changes.
    /// </summary>
    private static WorkItem Item(string id, string title, bool isRead = false, string source = "inbox", int daysAgo = 0, DateTimeOffset? updated = null) =>
        new("p", source, id, title, Now.AddDays(-daysAgo), "Ann <ann@example.org>", null, isRead, []) { Updated = updated };

    [Fact]
    public void Filter_tab_matches_quoted_keywords_unread_last_days_and_sources()
    {
        // The quoted words form one phrase and deploy is a separate keyword. The source id is
        // given in upper case, while items use lower case, so the match ignores case.
        var any = new FilterDefinition { Keywords = "\"build failed\" deploy", SourceIds = ["INBOX"], UnreadOnly = true, LastDays = 7 };
        var all = any with { KeywordMode = KeywordMode.All };

        Assert.True(any.Matches(Item("1", "The build failed again"), Now));
        // Both words appear but not as the phrase, and deploy is missing, so nothing matches.
        Assert.False(any.Matches(Item("2", "The build is green, failed nothing"), Now));
        // All mode also needs deploy.
        Assert.False(all.Matches(Item("3", "The build failed again"), Now));
        Assert.True(all.Matches(Item("4", "deploy: the build failed"), Now));
        Assert.False(any.Matches(Item("5", "build failed", isRead: true), Now));
        // At eight days the item is outside the seven-day window.
        Assert.False(any.Matches(Item("6", "build failed", daysAgo: 8), Now));
        Assert.False(any.Matches(Item("7", "build failed", source: "archive"), Now));
    }

    [Fact]
    public void Seen_tracker_survives_save_and_reload_and_reports_new_then_changed()
    {
        var dir = Path.Combine(Path.GetTempPath(), "devinbox-core-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new JsonFileStateStore(dir, NullLogger<JsonFileStateStore>.Instance);
            var first = new SeenItemTracker(store);
            // Before anything is saved for the panel, even an unseen item counts as None, so the
            // first load flags nothing as new.
            Assert.Equal(NewState.None, first.Classify("panel", Item("1", "a")));
            first.MarkSeen("panel", [Item("1", "a", updated: Now)]);
            first.Save();

            var reloaded = new SeenItemTracker(new JsonFileStateStore(dir, NullLogger<JsonFileStateStore>.Instance));
            // Only state written by Save reaches a fresh store on the same folder, and an equal
            // Updated value is None.
            Assert.Equal(NewState.None, reloaded.Classify("panel", Item("1", "a", updated: Now)));
            Assert.Equal(NewState.New, reloaded.Classify("panel", Item("2", "b")));
            // A later Updated on a known id is Changed, while an unknown id is New.
            Assert.Equal(NewState.Changed, reloaded.Classify("panel", Item("1", "a", updated: Now.AddMinutes(5))));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Json_state_store_round_trips_and_leaves_no_temporary_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "devinbox-core-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new JsonFileStateStore(dir, NullLogger<JsonFileStateStore>.Instance);
            store.Save("reads", new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 });

            Assert.Equal(2, store.Load<Dictionary<string, int>>("reads")!["b"]);
            Assert.Null(store.Load<Dictionary<string, int>>("missing"));
            // Only the final file for the key remains, so no temporary file is left after a save.
            // A key never saved loads as null.
            Assert.Equal(["reads.json"], Directory.GetFiles(dir).Select(Path.GetFileName));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void A_reply_joins_its_parents_thread_and_unrelated_mail_stays_apart()
    {
        // Message 2 joins 1 through its reply headers. Message 4 has no headers and joins 3 by
        // subject once the AW: prefix is ignored. Message 3 shares no header or subject with 1.
        var threads = MessageThreading.AssignThreads(
        [
            new ThreadingInfo("1", "<a@x>", null, [], "Release plan"),
            new ThreadingInfo("2", "<b@x>", "<a@x>", ["<a@x>"], "Re: Release plan"),
            new ThreadingInfo("3", "<c@x>", null, [], "Lunch"),
            new ThreadingInfo("4", null, null, [], "AW: Lunch"),
        ]);

        Assert.Equal(threads["1"], threads["2"]);
        Assert.NotEqual(threads["1"], threads["3"]);
        Assert.Equal(threads["3"], threads["4"]);
    }

    [Fact]
    public void Html_becomes_plain_text_without_scripts_and_with_block_breaks()
    {
        var text = HtmlText.ToPlainText("<html><head><style>p{}</style></head><body><p>Hello&nbsp;<b>world</b></p><script>x()</script><p>&lt;b&gt; stays</p></body></html>");

        // Style and script contents vanish, and the non-breaking space becomes a plain space.
        // Paragraphs end in a line break, trimmed at the end. The escaped tag is decoded to text,
        // not treated as markup.
        Assert.Equal("Hello world\n<b> stays", text);
    }
}
