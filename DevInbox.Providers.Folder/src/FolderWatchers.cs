namespace DevInbox.Providers.Folder;

using System.IO;
using System.Threading;
using DevInbox.Core.Models;
using Microsoft.Extensions.Logging;

/// <summary>
/// One FileSystemWatcher per filesystem folder per panel, not one shared per source. Two
/// panels may watch the same folder under different filters, and their events must not be
/// fanned out wrongly. A burst of changes (save-as, project copy, extraction) collapses
/// into a single re-read.
/// </summary>
internal sealed class FolderWatchers : IDisposable
{
    /// <summary>
    /// Quiet period after an event before re-reading. It is long enough to swallow a burst.
    /// </summary>
    public static readonly TimeSpan Throttle = TimeSpan.FromSeconds(2);

    private readonly Lock _lock = new();
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by panel id. A panel stays here, even with no sources, until Release or Dispose.
    /// </summary>
    private readonly Dictionary<string, PanelWatch> _panels = new(StringComparer.Ordinal);
    private bool _disposed;

    public FolderWatchers(TimeProvider time, ILogger logger)
    {
        _time = time;
        _logger = logger;
    }

    /// <summary>Something under this panel changed — the engine must re-read it.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Aligns the watchers with the panel's CURRENT filesystem sources: new ones arm,
    /// missing ones go, unchanged ones stay as they are. Safe to call on every tick.
    /// </summary>
    public void Sync(string panelId, IReadOnlyList<SourceRef> sources)
    {
        using Lock.Scope scope = _lock.EnterScope();

        if (_disposed)
        {
            return;
        }

        if (!_panels.TryGetValue(panelId, out PanelWatch? panel))
        {
            panel = new PanelWatch(panelId, this);
            _panels[panelId] = panel;
        }

        panel.Sync(sources);
    }

    /// <summary>Disarms the whole panel.</summary>
    public void Release(string panelId)
    {
        using Lock.Scope scope = _lock.EnterScope();

        if (_panels.Remove(panelId, out PanelWatch? panel))
        {
            panel.Dispose();
        }
    }

    /// <summary>Watchers armed for a panel — for the tests.</summary>
    internal int WatcherCount(string panelId)
    {
        using Lock.Scope scope = _lock.EnterScope();

        return _panels.TryGetValue(panelId, out PanelWatch? panel) ? panel.Count : 0;
    }

    /// <summary>
    /// A file event: only matters when the file passes the patterns. A subfolder's event always
    /// matters, since the files under it may be listed.
    /// </summary>
    internal void OnEvent(string panelId, string? name, IReadOnlyList<string> patterns, bool folder = false)
    {
        // Filtered before taking the lock, so unlisted events add no contention. A null name
        // passes and always schedules. With subdirectories watched the name can carry a relative
        // path, hence GetFileName.
        if (!folder && name is not null && !FolderScanner.IsListed(Path.GetFileName(name), patterns))
        {
            return;
        }

        using Lock.Scope scope = _lock.EnterScope();

        // Events arriving after Release or Dispose are dropped.
        if (!_disposed && _panels.TryGetValue(panelId, out PanelWatch? panel))
        {
            panel.Schedule();
        }
    }

    public void Dispose()
    {
        using Lock.Scope scope = _lock.EnterScope();

        _disposed = true;

        foreach (PanelWatch panel in _panels.Values)
        {
            panel.Dispose();
        }

        _panels.Clear();
    }

    private void Raise(string panelId) => Changed?.Invoke(panelId);

    private sealed class PanelWatch : IDisposable
    {
        private readonly string _panelId;
        private readonly FolderWatchers _owner;
        private readonly ITimer _timer;
        private readonly Dictionary<string, (SourceRef Source, FileSystemWatcher Watcher)> _watchers = new(StringComparer.Ordinal);
        private int _pending;
        private bool _disposed;

        public PanelWatch(string panelId, FolderWatchers owner)
        {
            _panelId = panelId;
            _owner = owner;
            // Created disarmed. With an infinite due time it fires only once Schedule sets it.
            _timer = owner._time.CreateTimer(_ => Fire(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public int Count => _watchers.Count;

        public void Sync(IReadOnlyList<SourceRef> sources)
        {
            // Iterates a copy so entries can be removed inside the loop. Removal runs first, so a
            // source whose settings changed under the same id is missing when the second loop
            // re-creates it.
            foreach ((string id, (SourceRef source, FileSystemWatcher watcher)) in _watchers.ToList())
            {
                if (!sources.Any(s => SameWatch(s, source)))
                {
                    watcher.Dispose();
                    _watchers.Remove(id);
                }
            }

            foreach (SourceRef source in sources.Where(s => !_watchers.ContainsKey(s.Id)))
            {
                // A watcher that fails to start is not stored, so the next Sync tries again.
                FileSystemWatcher? watcher = TryCreate(source);

                if (watcher is not null)
                {
                    _watchers[source.Id] = (source, watcher);
                }
            }
        }

        public void Schedule()
        {
            // Only the first event after a fire arms the timer. Later events do not push it back,
            // so the re-read comes Throttle after the first event of a burst: changes at 0 s and
            // 1.5 s give one re-read at 2 s.
            if (_disposed || Interlocked.Exchange(ref _pending, 1) != 0)
            {
                return;               // already waiting — this event rides the pending re-read
            }

            // One-shot, with no period.
            _timer.Change(Throttle, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // Runs under the owner lock. The flag turns later Schedule and OnError calls into
            // no-ops.
            _disposed = true;
            _timer.Dispose();

            foreach ((_, FileSystemWatcher watcher) in _watchers.Values)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }

        private void Fire()
        {
            // Cleared before raising, so an event during the handler arms a fresh re-read instead
            // of being absorbed.
            Interlocked.Exchange(ref _pending, 0);
            _owner.Raise(_panelId);
        }

        private FileSystemWatcher? TryCreate(SourceRef source)
        {
            IReadOnlyList<string> patterns = FolderScanner.ParsePatterns(source.Pattern);
            FileSystemWatcher? watcher = null;

            try
            {
                watcher = new FileSystemWatcher(source.Address)
                {
                    IncludeSubdirectories = source.Recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024     // the default overflows on a project copy
                };

                // With subdirectories watched, a folder arriving or leaving carries listed files. A
                // deleted one can no longer be told from a file, so every deletion counts then.
                watcher.Created += (_, e) =>
                    _owner.OnEvent(_panelId, e.Name, patterns, source.Recursive && Directory.Exists(e.FullPath));
                watcher.Changed += (_, e) => _owner.OnEvent(_panelId, e.Name, patterns);
                watcher.Deleted += (_, e) => _owner.OnEvent(_panelId, e.Name, patterns, source.Recursive);
                // A listed file renamed to an unlisted name leaves the listing, so the old name counts too.
                watcher.Renamed += (_, e) =>
                {
                    _owner.OnEvent(_panelId, e.OldName, patterns);
                    _owner.OnEvent(_panelId, e.Name, patterns, source.Recursive && Directory.Exists(e.FullPath));
                };
                watcher.Error += (_, e) => OnError(source.Id, e.GetException());
                // Enabled only after every handler is attached, so no event arrives unhandled.
                watcher.EnableRaisingEvents = true;

                return watcher;
            }
            catch (Exception exception) when (
                exception is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // The constructor can succeed and enabling still fail. The half-made watcher is
                // disposed here.
                watcher?.Dispose();
                _owner._logger.LogDebug("Watching folder {FolderId} failed: {Error}", source.Id, exception.GetType().Name);

                return null;
            }
        }

        private void OnError(string sourceId, Exception error)
        {
            // Logged at info, not debug, so that a lost watcher shows at the default level.
            _owner._logger.LogInformation("Folder watcher {FolderId} failed: {Error}", sourceId, error.GetType().Name);

            // Error arrives on a watcher thread. The owner lock guards _watchers against a
            // concurrent Sync or Release.
            using (Lock.Scope scope = _owner._lock.EnterScope())
            {
                if (_disposed)
                {
                    return;
                }

                // Dropping the entry lets the next Sync re-create the watcher, since its id is
                // then missing.
                if (_watchers.Remove(sourceId, out (SourceRef Source, FileSystemWatcher Watcher) broken))
                {
                    broken.Watcher.Dispose();
                }

                // Events may have been lost, so the panel is re-read. Schedule merges this with
                // any re-read already pending.
                Schedule();        // one re-read per panel — the broken watcher does not flood
            }
        }

        /// <summary>Address and filter are compared without regard to case.</summary>
        private static bool SameWatch(SourceRef a, SourceRef b) =>
            a.Id == b.Id
            && string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase)
            && a.Recursive == b.Recursive
            && string.Equals(a.Pattern ?? string.Empty, b.Pattern ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
