/*
 * Builds the anonymous status object that reports whether syncing is paused, the running version,
 * the update progress and per-folder sync metrics. Update fields fall back to defaults when no
 * client state is given.
 */
namespace LordeRix;

public static class StatusReport {
    public static string Version => typeof(Program).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Folders with an empty Binding are dropped before the 200-folder cap is applied.
    /// </summary>
    public static object Create(bool paused, IEnumerable<FolderState> folders, State? client = null) => new { paused, version = Version, upgrade_protocol = 1, update = new { state = client?.UpdateState ?? "waiting", version = client?.UpdateVersion ?? "", automatic = client?.AutomaticUpdates ?? false }, folders = folders.Where(f => f.Binding != "").Take(200).Select(f => new { id = f.Binding, paused = f.LocalPaused, available = Directory.Exists(f.Root), metrics = new { discovered = f.Discovered, excluded = f.Excluded, pending = f.Queued, queued_bytes = f.QueuedBytes, failed = f.ErrorFiles, preservation = f.PreservationCopies, preservation_bytes = f.PreservationBytes, error = f.LastError, phase = f.Phase } }).ToArray() };
}
