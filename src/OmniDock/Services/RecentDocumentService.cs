/*
 * Reports documents the user opens by watching the shell's Recent folder for shortcut changes.
 * Watcher events arrive on other threads, are posted to the dispatcher and restart a 500 ms timer,
 * so a burst of changes leads to one refresh. Each refresh resolves the 50 newest shortcuts on a
 * worker thread and calls back for each target whose shortcut is new or was written later than
 * last seen. StartAsync runs a first refresh, and since nothing is seen yet it reports every
 * resolvable target among those 50.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace OmniDock.Services;

public sealed class RecentDocumentService : IDisposable
{
    sealed record RecentLink(string LinkPath, DateTime UpdatedUtc, string? TargetPath);

    private readonly Dispatcher _dispatcher;

    private readonly Action<string> _onDocumentOpened;

    private readonly string _recentDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Recent);

    /// <summary>
    /// Last write time recorded per shortcut path; a callback fires only when a newer time appears.
    /// </summary>
    readonly Dictionary<string, DateTime> _seenLinks = new(StringComparer.OrdinalIgnoreCase);

    FileSystemWatcher? _watcher;

    DispatcherTimer? _refreshTimer;

    /// <summary>
    /// Together with _refreshAgain this keeps refreshes from overlapping: a call during a refresh
    /// sets _refreshAgain, and the finished refresh schedules one more.
    /// </summary>
    bool _refreshing;

    bool _refreshAgain;

    bool _disposed;

    public RecentDocumentService(Dispatcher dispatcher, Action<string> onDocumentOpened)
    {
        _dispatcher = dispatcher;
        _onDocumentOpened = onDocumentOpened;
    }

    public async Task StartAsync()
    {
        if (string.IsNullOrEmpty(_recentDirectory) || !Directory.Exists(_recentDirectory))
            return;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _refreshTimer.Tick += (_, _) =>
        {
            // One-shot: stopped on each tick and started again only by ScheduleRefresh.
            _refreshTimer.Stop();
            _ = RefreshAsync();
        };

        _watcher = new FileSystemWatcher(_recentDirectory, "*.lnk")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            EnableRaisingEvents = true,
        };
        _watcher.Created += OnRecentChanged;
        _watcher.Changed += OnRecentChanged;
        _watcher.Renamed += OnRecentRenamed;
        _watcher.Error += OnRecentError;

        await RefreshAsync();
    }

    private void OnRecentChanged(object sender, FileSystemEventArgs e)
    {
        ScheduleRefresh();
    }

    private void OnRecentRenamed(object sender, RenamedEventArgs e)
    {
        ScheduleRefresh();
    }

    private void OnRecentError(object sender, ErrorEventArgs e)
    {
        ScheduleRefresh();
    }

    private void ScheduleRefresh()
    {
        if (_disposed)
            return;

        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _refreshTimer == null)
                return;

            // Stop then Start restarts the interval, debouncing repeated events.
            _refreshTimer.Stop();
            _refreshTimer.Start();
        });
    }

    private async Task RefreshAsync()
    {
        if (_disposed)
            return;

        if (_refreshing)
        {
            _refreshAgain = true;
            return;
        }

        _refreshing = true;
        try
        {
            var links = await Task.Run(() => ReadRecentLinks(50));
            // Dispose may have run during the background read, so results are dropped then.
            if (_disposed)
                return;

            // Links come newest first; reversing reports them from oldest to newest.
            foreach (var link in links.AsEnumerable().Reverse())
            {
                if (_seenLinks.TryGetValue(link.LinkPath, out var previous) && previous >= link.UpdatedUtc)
                    continue;

                _seenLinks[link.LinkPath] = link.UpdatedUtc;
                if (link.TargetPath != null)
                    _onDocumentOpened(link.TargetPath);
            }
        }
        finally
        {
            _refreshing = false;
            if (_refreshAgain && !_disposed)
            {
                _refreshAgain = false;
                ScheduleRefresh();
            }
        }
    }

    private List<RecentLink> ReadRecentLinks(int count)
    {
        try
        {
            var directory = new DirectoryInfo(_recentDirectory);
            return directory.EnumerateFiles("*.lnk")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(count)
                .Select(f => new RecentLink(f.FullName, f.LastWriteTimeUtc, ResolveDocument(f.FullName)))
                .ToList();
        }
        catch
        {
            return new List<RecentLink>();
        }
    }

    private static string? ResolveDocument(string linkPath)
    {
        try
        {
            var target = Helpers.ShortcutResolver.Resolve(linkPath);
            // A result equal to the shortcut, a relative path, an executable or a missing file is
            // not treated as a document.
            if (target == linkPath || !Path.IsPathFullyQualified(target))
                return null;

            if (Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                return null;

            return File.Exists(target) ? target : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Set first so pending dispatcher callbacks and an in-flight refresh see it and stop.
        _disposed = true;
        _refreshTimer?.Stop();
        _watcher?.Dispose();
    }
}
