/*
 * Exercises the folder provider against a real temporary directory. Each test writes files through
 * Write, which moves every later write a minute further into the future so that newest-first order
 * is predictable, then queries panels built from the Root source. Providers are made through
 * NewProvider so that Dispose can release them before the directory is removed. All providers
 * share one in-memory state store, which is how read marks are seen to outlive the provider that
 * wrote them. The fake clock drives the burst timer behind SourcesChanged, so change tests advance
 * it instead of waiting real seconds.
 */
namespace DevInbox.Tests.Folder;

using DevInbox.Core.Abstractions;
using DevInbox.Core.Filtering;
using DevInbox.Core.Models;
using DevInbox.Core.Persistence;
using DevInbox.Providers.Folder;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

public sealed class FolderProviderTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test, since xUnit builds a new instance of the class for every test,
    /// so no test sees another's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("devinbox-folder-").FullName;
    /// <summary>
    /// Shared by every provider this class makes, so a read mark written through one provider is
    /// what a later provider reads back.
    /// </summary>
    private readonly InMemoryStateStore _store = new();
    /// <summary>
    /// Never moves on its own; only the explicit Advance calls move it, which lets the watcher
    /// tests fire the timer on demand.
    /// </summary>
    private readonly FakeTimeProvider _time = new();

    /// <summary>
    /// Kept so that Dispose can dispose every provider a test created, not only the last one.
    /// </summary>
    private readonly List<FolderProvider> _providers = [];

    public void Dispose()
    {
        // Providers are disposed first, and the directory they list is deleted only afterwards.
        _providers.ForEach(p => p.Dispose());
        Directory.Delete(_root, recursive: true);
    }

    private FolderProvider NewProvider()
    {
        // Each provider gets its own FolderReadStore, but over the same shared store and the same
        // fake clock.
        _providers.Add(new(new FolderReadStore(_store), _time, NullLogger<FolderProvider>.Instance));
        return _providers[^1];
    }

    /// <summary>Later writes arrive later: the write time is set ahead of the (coarse) birth time.</summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        // Creates any missing parent folders, so a name such as sub/c.txt can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The counter makes each write one minute later than the one before, counting from now:
        // the first file gets now plus 1 minute and the second gets now plus 2. The last file
        // written therefore always sorts first, however coarse the file system's times are.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(++_written));
        return path;
    }

    /// <summary>
    /// Counts the writes in this test; it is incremented before use, so the first offset is one
    /// minute.
    /// </summary>
    private int _written;

    /// <summary>
    /// MaxItems 3 caps every listing at three rows, which is why the first test sees only three of
    /// its matching files.
    /// </summary>
    private PanelSource Panel(params SourceRef[] sources) => new("files", FolderProvider.ProviderId, sources, MaxItems: 3);

    /// <summary>
    /// Recursive, with two patterns separated by a semicolon, so .txt and .log files match in the
    /// root and in its subfolders.
    /// </summary>
    private SourceRef Root => new("root", "Drop", _root) { Recursive = true, Pattern = "*.txt; *.log" };

    [Fact]
    public async Task QueryAsync_lists_newest_matching_files_with_subfolders_and_skips_temp_and_hidden()
    {
        // Written in this order, so old.txt is the oldest file. x.tmp and image.png miss the
        // patterns, while .hidden.txt and ~$lock.txt match *.txt and must be dropped as hidden or
        // temporary. Both were written after c.txt, so they would head the list if they were not
        // skipped.
        foreach (var name in (string[])["old.txt", "a.log", "b.txt", Path.Combine("sub", "c.txt"), "x.tmp", ".hidden.txt", "~$lock.txt", "image.png"])
        {
            Write(name, name);
        }
        // Points at a folder that was never created; it must fail as an error for this source
        // alone, while Root still lists normally.
        var missing = new SourceRef("gone", "Gone", Path.Combine(_root, "nope"));

        var result = await NewProvider().QueryAsync(Panel(Root, missing), new FilterDefinition(), CancellationToken.None);

        // Four files are left once the skipped ones are gone, and only the three newest fit the
        // limit: c.txt, then b.txt, then a.log, with old.txt cut off.
        Assert.Equal(["c.txt", "b.txt", "a.log"], result.Items.Select(i => i.Title));
        // The preview starts with the file's subfolder relative to the source root, which is why
        // c.txt's preview begins with sub.
        Assert.StartsWith("sub · ", result.Items[0].Preview);
        // Each row carries exactly one badge, the source's display name.
        Assert.All(result.Items, i => Assert.Equal("Drop", Assert.Single(i.Badges).Text));
        Assert.Equal("gone", Assert.Single(result.Errors).SourceId);
    }

    [Fact]
    public async Task GetDetailAsync_previews_text_and_GetLocalPath_gives_the_file()
    {
        var notes = Write("notes.md", "# Hello");
        Write("blob.txt", "a\0b");
        var provider = NewProvider();
        // Clearing Pattern lets notes.md be listed; Root's patterns would filter it out.
        var items = (await provider.QueryAsync(Panel(Root with { Pattern = null }), new FilterDefinition(), CancellationToken.None)).Items;

        var detail = await provider.GetDetailAsync(items.Single(i => i.Title == "notes.md"), CancellationToken.None);
        // blob.txt holds a NUL character, and that is what makes its detail a no-preview message
        // instead of text.
        var binary = await provider.GetDetailAsync(items.Single(i => i.Title == "blob.txt"), CancellationToken.None);

        Assert.Equal("# Hello", detail.TextBody);
        Assert.Equal(["Folder", "Path", "Size", "Created", "Modified"], detail.Fields.Select(f => f.Label));
        Assert.StartsWith("No preview", binary.TextBody);
        Assert.Equal(notes, provider.GetLocalPath(detail.Item));
        File.Delete(notes);
        // After the file is deleted, asking again for the same item returns a message in the body
        // instead of throwing.
        Assert.Equal("The file no longer exists.", (await provider.GetDetailAsync(detail.Item, CancellationToken.None)).TextBody);
    }

    [Fact]
    public async Task Read_state_is_kept_across_providers_and_mark_all_covers_the_listing()
    {
        Write("one.txt", "1");
        Write("two.txt", "2");
        var panel = Panel(Root);
        var first = NewProvider();
        var items = (await first.QueryAsync(panel, new FilterDefinition(), CancellationToken.None)).Items;

        await first.MarkAsReadAsync(items.Single(i => i.Title == "one.txt"), true, CancellationToken.None);
        var again = (await NewProvider().QueryAsync(panel, new FilterDefinition(), CancellationToken.None)).Items;
        // Only one.txt was marked. The second provider reads that mark through the shared store,
        // and two.txt, written later, still sorts first and stays unread.
        Assert.Equal([("two.txt", false), ("one.txt", true)], again.Select(i => (i.Title, i.IsRead)));

        // Mark-all goes through the first provider but is checked through a third, so the marks
        // must have reached the shared store.
        await first.MarkAllAsReadAsync(panel, CancellationToken.None);
        Assert.All((await NewProvider().QueryAsync(panel, new FilterDefinition(), CancellationToken.None)).Items, i => Assert.True(i.IsRead));
    }

    [Fact]
    public async Task New_file_raises_SourcesChanged_for_the_panel_until_released()
    {
        var provider = NewProvider();
        var raised = new List<string?>();
        // The handler may run on the watcher's thread, so additions are locked.
        provider.SourcesChanged += (_, e) => { lock (raised) raised.Add(e.PanelId); };
        // The panel is queried before any file is written, so the provider already knows the
        // folder belongs to panel files when the change arrives.
        await provider.QueryAsync(Panel(Root), new FilterDefinition(), CancellationToken.None);

        Write("new.txt", "n");
        // Polls at most 100 rounds. Each round gives the watcher 20 ms to see the file, then jumps
        // the clock, and the loop ends at the first event.
        for (var i = 0; i < 100 && raised.Count == 0; i++)
        {
            // The 2 s burst timer arms on the watcher's thread; advancing past it fires it.
            await Task.Delay(20);
            _time.Advance(TimeSpan.FromSeconds(2));
        }

        // Exactly one event, carrying the panel id, even if the clock was advanced several times.
        Assert.Equal(["files"], raised);
        // Once the panel is released, a new file must raise nothing: the delay and the advance
        // give a watcher every chance to fire, and the count must stay at one.
        provider.ReleasePanel("files");
        Write("late.txt", "l");
        await Task.Delay(100);
        _time.Advance(TimeSpan.FromSeconds(2));
        Assert.Single(raised);
    }

    [Theory]
    [InlineData("in/listed.txt", "in/listed.bak")]   // a listed file renamed away from the patterns
    [InlineData("in/sub", "in/moved")]               // a subfolder of listed files renamed
    [InlineData("in/sub", "out/sub")]                // ... moved out
    [InlineData("out/more", "in/more")]              // ... moved in
    public async Task Renames_and_subfolder_moves_raise_SourcesChanged(string from, string to)
    {
        // Files are created both inside and outside the folder in; only in becomes the source
        // address, so changes under out matter only when they move into in.
        foreach (var name in (string[])["in/listed.txt", "in/sub/c.txt", "out/more/d.txt"])
        {
            Write(name, name);
        }
        var provider = NewProvider();
        var raised = new List<string?>();
        provider.SourcesChanged += (_, e) => { lock (raised) raised.Add(e.PanelId); };
        // The with expression narrows the address to the in subfolder and keeps Root's recursion
        // and patterns.
        await provider.QueryAsync(Panel(Root with { Address = Path.Combine(_root, "in") }), new FilterDefinition(), CancellationToken.None);

        (from, to) = (Path.Combine(_root, from), Path.Combine(_root, to));
        // Folders are moved with Directory.Move and files with File.Move; in every case a listed
        // item is renamed or moved rather than created or deleted.
        if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
        for (var i = 0; i < 100 && raised.Count == 0; i++)
        {
            await Task.Delay(20);
            _time.Advance(TimeSpan.FromSeconds(2));
        }

        Assert.Equal(["files"], raised);
    }
}
