/*
 * Builds a fixed set of demo mails, tasks and feed items at construction and serves them to the
 * demo providers, while SimulateArrival appends one new item per call. All seed stamps are offsets
 * from one clock reading, and every text, including the Greeting put before each mail body, is
 * picked in one language at that time. Reads return fresh lists whose elements are the stored
 * objects; MoveMail alone replaces an entry, with a copy that carries the new folder. Feed items
 * draw their display names from DemoCatalog.
 */
using DevInbox.Core.Text;
using DevInbox.Core.Tracking;

namespace DevInbox.Providers.Demo;

/// <summary>
/// The data a demo run shows: mails in INBOX and Trash (with threads), Todoist tasks and feed
/// items, stamped relative to the clock at construction. Queries hand out the live objects, so
/// read flags set on them stick. One lock guards the lists, because the simulator adds items
/// while panels query.
/// </summary>
public sealed class DemoDataStore
{
    /// <summary>
    /// The To address of every mail built by Mail, seeded and simulated alike.
    /// </summary>
    private const string Me = "Demo <demo@example.com>";

    private readonly TimeProvider _time;
    /// <summary>
    /// Held by every method that reads or changes the lists or _arrivals. Flags written on returned
    /// objects are set outside it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<DemoMail> _mails;
    private readonly List<DemoTask> _tasks;
    private readonly List<DemoFeedItem> _feedItems;
    /// <summary>
    /// Counts SimulateArrival calls. The count picks the kind of item and goes into its id, so each
    /// simulated id is new, such as new-m1 and then new-t2.
    /// </summary>
    private int _arrivals;

    public DemoDataStore(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        // One reading serves all the seeds, so their spacing is fixed: m2 is always three minutes
        // younger than m1.
        var now = time.GetUtcNow();
        // Texts take the language at construction, like DemoJiraProvider.
        Greeting = UiText.Pick("Hallo,\n\n", "Hi,\n\n");
        var build = UiText.Pick("Build fehlgeschlagen: main #1287", "Build failed: main #1287");
        var planning = UiText.Pick("Agenda Sprintplanung", "Sprint planning agenda");
        // InReplyTo links form the conversations: m2 answers m1's build mail, and m5 and the Trash
        // mail m8 both answer m4's planning mail, so one thread spans both folders.
        _mails =
        [
            Mail("m1", "INBOX", "<build-1287@ci.example.com>", null, "Jenkins <ci@example.com>", build,
                UiText.Pick("Der Build von main ist bei den Tests fehlgeschlagen. Das Protokoll hängt an.", "The main build failed in the tests. The log is attached."),
                now.AddMinutes(-8), attachment: true),
            Mail("m2", "INBOX", "<r1@example.com>", "<build-1287@ci.example.com>", "Jonas Weber <jonas.weber@example.com>", "Re: " + build,
                UiText.Pick("ich schaue mir den Exporter-Test an, vermutlich ein Timing-Problem.", "I'm looking at the exporter test, probably a timing issue."),
                now.AddMinutes(-5)),
            Mail("m3", "INBOX", "<review-482@example.com>", null, "Lea Hoffmann <lea.hoffmann@example.com>", UiText.Pick("Code-Review: Retry im Exporter", "Code review: exporter retry"),
                UiText.Pick("kannst du dir PR #482 bis morgen ansehen?", "could you look at PR #482 by tomorrow?"),
                now.AddMinutes(-40)),
            Mail("m4", "INBOX", "<planning@example.com>", null, "Anna Berger <anna.berger@example.com>", planning,
                UiText.Pick("anbei die Agenda für die Planung am Donnerstag.", "attached is the agenda for Thursday's planning."),
                now.AddHours(-2), attachment: true, seen: true),
            Mail("m5", "INBOX", "<r2@example.com>", "<planning@example.com>", "Tobias Schulz <tobias.schulz@example.com>", "Re: " + planning,
                UiText.Pick("ich ergänze noch das Monitoring-Thema.", "I'll add the monitoring topic."),
                now.AddMinutes(-90), seen: true),
            Mail("m6", "INBOX", "<cert@monitoring.example.com>", null, "Monitoring <monitoring@example.com>", UiText.Pick("Zertifikat läuft in 14 Tagen ab", "Certificate expires in 14 days"),
                UiText.Pick("das Zertifikat für api-gateway läuft in 14 Tagen ab.", "the certificate for api-gateway expires in 14 days."),
                now.AddHours(-5), seen: true),
            Mail("m7", "INBOX", "<build-1280@ci.example.com>", null, "Jenkins <ci@example.com>", UiText.Pick("Build erfolgreich: main #1280", "Build succeeded: main #1280"),
                UiText.Pick("der Build von main war erfolgreich.", "the main build succeeded."),
                now.AddDays(-1), seen: true),
            Mail("m8", "Trash", "<r3@example.com>", "<planning@example.com>", "Lea Hoffmann <lea.hoffmann@example.com>", "Re: " + planning,
                UiText.Pick("passt für mich.", "works for me."),
                now.AddMinutes(-100), seen: true),
            Mail("m9", "Trash", "<news-42@example.com>", null, "Cloud Weekly <news@example.com>", UiText.Pick("Newsletter: Cloud-Woche", "Newsletter: cloud week"),
                UiText.Pick("die Neuigkeiten der Woche.", "this week's news."),
                now.AddDays(-3), seen: true),
        ];

        var work = UiText.Pick("Arbeit", "Work");
        var personal = UiText.Pick("Privat", "Personal");
        // Priorities on Todoist's API scale: 1 is the default, 4 the most urgent.
        _tasks =
        [
            new("t1", "proj1", work, UiText.Pick("Pull Request #482 prüfen", "Review pull request #482"), UiText.Pick("Retry-Logik im Exporter", "Retry logic in the exporter"), 4, now, now.AddHours(-3)),
            new("t2", "proj1", work, UiText.Pick("Release Notes aktualisieren", "Update the release notes"), string.Empty, 3, now.AddDays(1), now.AddDays(-1)),
            new("t3", "proj1", work, UiText.Pick("Sprint-Demo vorbereiten", "Prepare the sprint demo"), string.Empty, 1, null, now.AddDays(-2)) { Read = true },
            new("t4", "proj2", personal, UiText.Pick("Reisepass verlängern", "Renew the passport"), string.Empty, 2, now.AddDays(10), now.AddDays(-5)) { Read = true },
            new("t5", "proj2", personal, UiText.Pick("Geburtstagsgeschenk kaufen", "Buy a birthday present"), string.Empty, 1, now.AddDays(3), now.AddHours(-1)),
        ];

        // Each feed id here must name a source in DemoCatalog.FeedPanels, because Feed looks the
        // feed's name up there.
        _feedItems =
        [
            Feed("dotnet-1", "dotnet", "Performance improvements in .NET 10", "Stephen Toub", "<p>A tour of the performance work in .NET 10.</p>", now.AddHours(-3)),
            Feed("dotnet-2", "dotnet", "What's new in C# 14", "Mads Torgersen", "<p>Extension members, the field keyword and more.</p>", now.AddDays(-1), read: true),
            Feed("dotnet-3", "dotnet", ".NET 10 servicing update", ".NET Team", "<p>The monthly servicing release is available.</p>", now.AddDays(-2), read: true),
            Feed("adv-1", "advisories", "Security update for OpenSSL 3.5", "OpenSSL", "<p>Fixes two moderate issues in the TLS stack.</p>", now.AddHours(-6)),
            Feed("adv-2", "advisories", "Kestrel: request smuggling fixed", "Microsoft", "<p>Update to the latest patch release.</p>", now.AddDays(-2), read: true),
            Feed("cve-1", "cve", "CVE-2026-1234: remote code execution in an image library", "NVD", "<p>Crafted images can execute code.</p>", now.AddHours(-1)),
            Feed("cve-2", "cve", "CVE-2026-2210: XSS in a markdown renderer", "NVD", "<p>Links are not sanitised.</p>", now.AddDays(-1), read: true),
        ];
    }

    /// <summary>The salutation every demo mail body starts with; previews leave it out.</summary>
    internal string Greeting { get; }

    /// <summary>The mails of a folder ("INBOX", "Trash").</summary>
    internal IReadOnlyList<DemoMail> Mails(string folder)
    {
        // The copy is made inside the lock, so a caller can enumerate it while SimulateArrival
        // adds to the list.
        lock (_lock)
            return [.. _mails.Where(m => m.Folder == folder)];
    }

    internal DemoMail? FindMail(string id)
    {
        // Null when no mail has the id, for example after MoveMail removed it.
        lock (_lock)
            return _mails.Find(m => m.Id == id);
    }

    /// <summary>The other mails of the conversation, in every folder, oldest first.</summary>
    internal IEnumerable<DemoMail> ThreadOf(DemoMail mail)
    {
        lock (_lock)
        {
            // Threads are worked out afresh from every mail in both folders on each call, so a
            // mail moved to Trash stays in its conversation. The result is looked up by mail id,
            // so the given mail must still be in the store.
            var threads = MessageThreading.AssignThreads(_mails.Select(m =>
                new ThreadingInfo(m.Id, m.MessageId, m.InReplyTo, [], m.Subject)));
            // The given mail is left out by its id. For m4, with m5 and m8 joined to it, this
            // gives m8 (100 minutes old) before m5 (90 minutes old).
            return [.. _mails.Where(m => m.Id != mail.Id && threads[m.Id] == threads[mail.Id]).OrderBy(m => m.Date)];
        }
    }

    /// <summary>Moves a mail to another folder; a null folder removes it for good.</summary>
    internal void MoveMail(string id, string? folder)
    {
        lock (_lock)
        {
            // An id that is not found is ignored, so moving a mail again after it was removed does
            // nothing.
            var index = _mails.FindIndex(m => m.Id == id);
            if (index < 0) return;
            if (folder is null)
                _mails.RemoveAt(index);
            else
                _mails[index] = _mails[index] with { Folder = folder };
        }
    }

    /// <summary>The live tasks of a project.</summary>
    internal IReadOnlyList<DemoTask> Tasks(string projectId)
    {
        lock (_lock)
            return [.. _tasks.Where(t => t.ProjectId == projectId)];
    }

    internal DemoTask? FindTask(string id)
    {
        lock (_lock)
            return _tasks.Find(t => t.Id == id);
    }

    internal void RemoveTask(string id)
    {
        lock (_lock)
            _tasks.RemoveAll(t => t.Id == id);
    }

    /// <summary>The live items of a feed ("dotnet", "advisories", "cve").</summary>
    internal IReadOnlyList<DemoFeedItem> FeedItems(string feedId)
    {
        lock (_lock)
            return [.. _feedItems.Where(f => f.FeedId == feedId)];
    }

    /// <summary>
    /// Adds one new item stamped now, in turn a mail, a task, a .NET post and a CVE, and returns
    /// the id of the panel that shows it.
    /// </summary>
    public string SimulateArrival()
    {
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // Example: call 1 gives n 1 and a mail for build #1301, call 2 a task on OPS-422, call
            // 3 standup #3, call 4 (n % 4 is 0) CVE-2026-4004, and call 5 starts over with build
            // #1305.
            var n = ++_arrivals;
            switch (n % 4)
            {
                case 1:
                    _mails.Add(Mail($"new-m{n}", "INBOX", $"<build-{1300 + n}@ci.example.com>", null, "Jenkins <ci@example.com>",
                        UiText.Pick($"Build erfolgreich: main #{1300 + n}", $"Build succeeded: main #{1300 + n}"),
                        UiText.Pick("der Build von main war erfolgreich.", "the main build succeeded."), now));
                    return DemoCatalog.MailPanelId;
                case 2:
                    _tasks.Add(new($"new-t{n}", "proj1", UiText.Pick("Arbeit", "Work"),
                        UiText.Pick($"Rückfrage zu OPS-{420 + n} beantworten", $"Answer the question on OPS-{420 + n}"), string.Empty, 2, now.AddDays(1), now));
                    return DemoCatalog.TodoistPanelId;
                case 3:
                    _feedItems.Add(Feed($"new-dotnet{n}", "dotnet", $".NET community standup #{n}", ".NET Team", "<p>Highlights of this week's standup.</p>", now));
                    return DemoCatalog.FeedPanel1Id;
                default:
                    _feedItems.Add(Feed($"new-cve{n}", "cve", $"CVE-2026-{4000 + n}: denial of service in an HTTP parser", "NVD", "<p>Malformed headers exhaust memory.</p>", now));
                    return DemoCatalog.FeedPanel2Id;
            }
        }
    }

    /// <summary>
    /// An instance method because every body starts with Greeting. The mail goes from the given
    /// sender to Me and is unread with no attachment unless the caller says otherwise.
    /// </summary>
    private DemoMail Mail(string id, string folder, string messageId, string? inReplyTo, string from, string subject,
        string text, DateTimeOffset date, bool attachment = false, bool seen = false) =>
        new(id, folder, messageId, inReplyTo, from, Me, subject, Greeting + text, date, attachment) { Seen = seen };

    /// <summary>
    /// The feed's display name comes from the source with this id across all demo feed panels.
    /// First throws InvalidOperationException when no panel has that id, and for a seed item this
    /// fails the constructor.
    /// </summary>
    private static DemoFeedItem Feed(string id, string feedId, string title, string author, string html, DateTimeOffset published, bool read = false) =>
        new(id, feedId, DemoCatalog.FeedPanels.SelectMany(p => p.Panel.Sources).First(s => s.Id == feedId).Name, title, author, html, published) { Read = read };
}
