/*
 * Watches connected roots for changes, so Engine skips re-hashing only files that nothing touched
 * and the worker runs a pass early for a folder with local changes. Every change takes the next
 * number of one process-wide clock: a file's pending change keeps the number of its latest event
 * until Acknowledge clears it, and a root stays dirty until a complete scan that began after its
 * latest change. Starting a watcher and a watcher error count as changes of the root. Events
 * arrive on pool threads, so every member takes the same lock.
 */
using System.IO;

namespace LordeRix;

public static class FolderWatch
{
    sealed class Watch(FileSystemWatcher watcher)
    {
        public readonly FileSystemWatcher Watcher = watcher;
        public readonly Dictionary<string, long> Changes = new(StringComparer.OrdinalIgnoreCase);
        public long Last, Covered;
    }

    static readonly Dictionary<string, Watch> watches = new(StringComparer.OrdinalIgnoreCase);
    static long clock;

    public static DateTime Started { get; } = DateTime.UtcNow;

    public static void Ensure(string root)
    {
        lock (watches)
        {
            if (root == "" || watches.ContainsKey(root) || !Directory.Exists(root)) return;
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.Attributes
            };
            var watch = new Watch(watcher) { Last = ++clock };
            watcher.Changed += (_, e) => Changed(watch, root, e.FullPath);
            watcher.Created += (_, e) => Changed(watch, root, e.FullPath);
            watcher.Deleted += (_, e) => Changed(watch, root, e.FullPath);
            watcher.Renamed += (_, e) => { Changed(watch, root, e.OldFullPath); Changed(watch, root, e.FullPath); };
            // An error or overflow may have lost events, so the root is dirty until a later scan.
            watcher.Error += (_, _) => Changed(watch, root, null);
            watches[root] = watch;
            watcher.EnableRaisingEvents = true;
        }
    }

    static void Changed(Watch watch, string root, string? path)
    {
        lock (watches)
        {
            watch.Last = ++clock;
            if (path is not null) watch.Changes[Path.GetRelativePath(root, path).Replace('\\', '/')] = watch.Last;
        }
    }

    public static void Retain(IEnumerable<string> roots)
    {
        var kept = roots.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (watches)
            foreach (var root in watches.Keys.Where(root => !kept.Contains(root)).ToArray())
            {
                watches[root].Watcher.Dispose();
                watches.Remove(root);
            }
    }

    public static void DisposeAll() => Retain([]);

    public static long Version(string root, string relative)
    {
        lock (watches) return watches.TryGetValue(root, out var watch) ? watch.Changes.GetValueOrDefault(relative) : 0;
    }

    /// <summary>
    /// Clears the file's pending change unless a newer one came after version.
    /// </summary>
    public static void Acknowledge(string root, string relative, long version)
    {
        lock (watches)
            if (watches.TryGetValue(root, out var watch) && watch.Changes.TryGetValue(relative, out var latest) && latest <= version)
                watch.Changes.Remove(relative);
    }

    public static long Epoch(string root)
    {
        lock (watches) return watches.TryGetValue(root, out var watch) ? watch.Last : 0;
    }

    public static void Scanned(string root, long epoch)
    {
        lock (watches)
            if (watches.TryGetValue(root, out var watch)) watch.Covered = Math.Max(watch.Covered, epoch);
    }

    public static bool Dirty(string root)
    {
        lock (watches) return watches.TryGetValue(root, out var watch) && watch.Last > watch.Covered;
    }
}
