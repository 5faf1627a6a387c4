/*
 * Runs one protection pass per Tick. It first flushes pending folder removals, prunes snapshots,
 * sends a heartbeat and, when the service allows it, confirms preservation receipts. It then walks
 * each active folder's durable scan queue in bounded batches and passes each candidate to Upload.
 * Upload checks that the path stays inside the root, hashes the file and captures an encrypted
 * snapshot. It sends that snapshot through begin, chunk and finish under one reusable request key
 * and records the result. The snapshot stays in the preservation ledger until the service reports
 * it preserved. Tick rebuilds byPath and byIdentity for the current folder before calling Upload,
 * which reads and updates them, and state is saved through the vault after each meaningful step so
 * interrupted work resumes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeRix;

public sealed class Engine {
    /// <summary>
    /// File entries of the folder currently being scanned, keyed case-insensitively by relative
    /// path. Tick rebuilds this for each folder, and Upload re-keys an entry when its path changes.
    /// </summary>
    readonly Dictionary<string, FileState> byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The same entries keyed by Source.Identity, so a moved or renamed file can reuse its earlier
    /// entry. Entries with an empty identity are never added.
    /// </summary>
    readonly Dictionary<string, FileState> byIdentity = new(StringComparer.OrdinalIgnoreCase);
    readonly State state;
    readonly Vault vault;
    readonly Api api;
    /// <summary>
    /// Tick replaces this with a fresh ledger after each heartbeat, so preservation counts reflect
    /// what the vault holds at that moment.
    /// </summary>
    PreservationLedger preservation = null!;
    /// <summary>
    /// Set to true once any folder gets past every pause and standby check. This class never sets
    /// it back to false.
    /// </summary>
    public bool DidWork { get; private set; }
    public Action<string> Status = _ => { };
    /// <summary>
    /// Read only during status-only ticks. When it is false, those ticks refresh remote folder
    /// state but never scan.
    /// </summary>
    public bool AllowScanRequests = true;
    public Engine(State state, Vault vault, Api api) {
        this.state = state;
        this.vault = vault;
        this.api = api;
        // The token is copied to the Api only here, at construction.
        api.Token = state.Token;
    }
    /// <summary>
    /// Reports metered when there is no internet profile or the lookup throws, so a MeteredPause
    /// folder leans toward pausing. For example, an Unrestricted connection that is roaming still
    /// returns true.
    /// </summary>
    public static bool Metered() {
        try {
            var p = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (p == null) return true;
            var cost = p.GetConnectionCost();
            return cost.NetworkCostType != Windows.Networking.Connectivity
                .NetworkCostType.Unrestricted || cost.Roaming || cost.OverDataLimit;
        } catch {
            return true;
        }
    }
    /// <summary>
    /// For each folder awaiting removal and not in conflict, calls "remove" when it has no source
    /// id and "leave" otherwise, sending the revisions as fences. Success clears RemovePending and
    /// adopts the server's revisions. Any ApiError other than the two handled codes propagates out
    /// and stops the loop.
    /// </summary>
    public async Task FlushRemovals(CancellationToken ct) {
        // Iterates a copy of the matching folders while their flags change inside the loop.
        foreach (var folder in state.Folders.Where(folder => folder.RemovePending && !folder.RemovalConflict).ToArray()) {
            try {
                var response = await api.Call(folder.SourceId == "" ? "remove" : "leave",
                    new { binding = folder.Binding, revision = folder.RemovalRevision, collector_revision = folder.CollectorRevision }, ct);
                folder.Revision = response.GetProperty("revision").GetInt32();
                folder.RemovePending = false;
                if (response.TryGetProperty("collector_revision", out var collector))
                    folder.CollectorRevision = collector.GetInt32();
            } catch (ApiError ex) when (ex.Code == "binding_changed" || ex.Code == "collector_changed") {
                // Confirm only the idempotent removal case; a revised local request
                // remains fenced and is retried against the latest binding revision.
                var remote = await api.Call("state", null, ct);
                var match = remote.GetProperty("bindings").EnumerateArray()
                    .FirstOrDefault(b => b.GetProperty("id").GetString() == folder.Binding);
                if (match.ValueKind != JsonValueKind.Undefined &&
                    match.TryGetProperty("removed", out var removed) && removed.GetBoolean()) {
                    folder.Revision = match.GetProperty("revision").GetInt32();
                    folder.RemovePending = false;
                } else {
                    // A conflict excludes the folder from every later flush through the filter
                    // above, and this class never clears it.
                    folder.RemovalConflict = true;
                }
            }
            // Saved after each folder, whether it succeeded or conflicted, so completed removals
            // are not resent after a crash.
            vault.Save(state);
        }
    }
    public async Task Tick(CancellationToken ct, bool statusOnly = false) {
        // Nothing runs without a token, or while the active profile is signed out.
        if (state.Token == "" || state.Profiles.Any(p => p.Id == state.ActiveProfile && p.SignedOut)) return;
        await FlushRemovals(ct);
        EncryptedSnapshot.Prune(vault, state, false);
        var remote = await api.Call("heartbeat", StatusReport.Create(state.Paused, state.Folders, state), ct);
        preservation = new(vault);
        // ConfirmPreservation runs before the per-folder counts below, so copies it retires are no
        // longer counted.
        if (remote.TryGetProperty("preservation_receipts", out var eligible) && eligible.GetBoolean()) await ConfirmPreservation(ct);
        // A blocked response is authoritative even when individual binding fields are absent or stale.
        if (remote.TryGetProperty("upgrade", out var upgrade) && upgrade.TryGetProperty("blocked", out var blocked) && blocked.GetBoolean())
            throw new ApiError("connector_update_required", 426);
        foreach (var folder in state.Folders) {
            var copies = preservation.Items.Where(copy => copy.Binding == folder.Binding);
            folder.PreservationCopies = copies.LongCount();
            folder.PreservationBytes = copies.Sum(copy => copy.Size);
        }
        foreach (var folder in state.Folders.ToArray()) {
            ct.ThrowIfCancellationRequested();
            if (folder.Removed) continue;
            // A binding missing from the heartbeat yields a default element with ValueKind
            // Undefined.
            var binding = remote.GetProperty("bindings").EnumerateArray().FirstOrDefault(b => b.GetProperty("id").GetString() == folder.Binding);
            if (binding.ValueKind != JsonValueKind.Undefined && binding.TryGetProperty("removed", out var removed) && removed.GetBoolean()) {
                folder.Removed = true;
                folder.RemovePending = false;
                folder.Revision = binding.GetProperty("revision").GetInt32();
                vault.Save(state);
                continue;
            }
            // A missing binding counts as remotely paused, the same as an inactive one.
            folder.RemotePaused = binding.ValueKind == JsonValueKind.Undefined || !binding.GetProperty("active").GetBoolean();
            if (folder.RemotePaused) { Status("remote_paused"); continue; }
            FolderProtocol.Apply(folder, binding);
            // Falls back to 0 when the server omits a scan request generation.
            folder.ScanRequestGeneration = binding.TryGetProperty("scan_request_generation", out var requestGeneration) ? requestGeneration.GetInt64() : 0;
            var scanRequested = binding.TryGetProperty("scan_requested", out var request) && request.GetBoolean();
            if (state.Paused) continue;
            // In a status-only tick a folder goes on only if the server requested a scan and
            // AllowScanRequests is true.
            if (statusOnly && (!AllowScanRequests || !scanRequested)) continue;
            // A folderless installed binding has no source, writer, queue or preservation lease.
            if (folder.Root == "") { Status("folder_required"); continue; }
            // A folder with a source id waits until its collector is active.
            if (folder.SourceId != "" && !folder.CollectorActive) { Status("collector_standby"); continue; }
            if (folder.LocalPaused) continue;
            folder.Revision = binding.GetProperty("revision").GetInt32();
            // The sequence never moves backwards: local 12 and server 9 keep 12, and the increment
            // below then makes 13 for this pass.
            folder.Sequence = Math.Max(folder.Sequence, binding.GetProperty("sequence").GetInt64());
            // A required manifest is imported before any scanning, and it may change folder state.
            if (folder.ManifestRequired) await FolderProtocol.Import(api, folder, ct);
            folder.Sequence++;
            if (folder.MeteredPause && Metered()) { Status("metered"); continue; }
            try {
                vault.Save(state);
                DidWork = true;
                // The queue's index is the durable cursor: Page, Offset, the generation, counts
                // and the inventory progress.
                var queue = new ScanQueue(vault, folder, ct);
                var index = queue.Value;
                // Overwrites the freshly incremented sequence with the index's own value, so a
                // resumed queue keeps its original sequence.
                folder.Sequence   = index.Sequence;
                folder.ScanGeneration = index.Generation;
                folder.Discovered = index.Files;
                folder.ErrorFiles = index.Failures;
                folder.Excluded = index.Excluded;
                // These counters represent the durable per-page remainder, whereas older partial
                // scans could otherwise appear complete solely because they had failure entries.
                folder.Queued     = index.Files - index.Processed;
                folder.QueuedBytes = index.Bytes - index.ProcessedBytes;
                // Rebuilt from the current folder only; when two entries share a path or identity,
                // the later entry wins.
                byPath.Clear();
                byIdentity.Clear();
                foreach (var known in folder.Files) {
                    byPath[known.Path] = known;
                    if (known.Identity != "") byIdentity[known.Identity] = known;
                }
                var processed = 0;
                var started = DateTime.UtcNow;
                var cloudWaiting = false;
                // Each folder handles at most 64 candidates or 30 seconds per tick, whichever
                // comes first. Remaining work resumes next tick from Page and Offset.
                while (index.Page < index.Pages && processed < 64 && DateTime.UtcNow - started < TimeSpan.FromSeconds(30)) {
                    var page = queue.Current();
                    while (index.Offset < page.Length && processed < 64 && DateTime.UtcNow - started < TimeSpan.FromSeconds(30)) {
                        var candidate = page[index.Offset];
                        var seen = new List<string>();
                        // Online-only files are skipped unless cloud download is enabled. The scan
                        // is marked incomplete and the folder ends in cloud_wait, but the cursor
                        // still advances past the file.
                        if (candidate.OnlineOnly && !folder.CloudDownload) {
                            index.Complete = false;
                            cloudWaiting = true;
                        } else {
                            try {
                                await Upload(folder, candidate, seen, ct);
                            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && ex.Message != "snapshot_capacity_wait" && ex.Message != "queue_capacity_wait") {
                                // Provisioned-size capacity and idempotent queue waits are global retryable conditions,
                                // so they must abort this tick rather than masquerade as file metadata failures.
                                index.Complete = false;
                                // The busy or unreadable file is counted and passed over so it cannot
                                // stall the batch. The capacity-wait messages are excluded from this handler
                                // and propagate out of Tick.
                                index.Failures++;
                                folder.LastError = "busy";
                                Status("file_busy");
                            } catch (ApiError error) when (error.Code == "platform_removed_or_inaccessible") {
                                // Preserve retry history and forensic context, but fence future
                                // scans and checkpoint maintenance for a server-decommissioned file.
                                index.Complete = false;
                                // The Blocked flag is persisted, so later Upload calls only mark
                                // the entry seen.
                                if (byPath.TryGetValue(candidate.Relative, out var blockedFile)) {
                                    blockedFile.Blocked = true;
                                    vault.SaveEntry(state, folder, blockedFile);
                                }
                                Status("platform_removed");
                            }
                        }
                        // Advances after every candidate that did not propagate an exception,
                        // whatever the outcome.
                        queue.Advance(candidate);
                        processed++;
                        folder.Queued = index.Files - index.Processed;
                        folder.QueuedBytes = index.Bytes - index.ProcessedBytes;
                    }
                    // Moves to the next page only when this one is fully consumed. A batch cut off
                    // mid-page keeps its Offset.
                    if (index.Offset == page.Length) queue.NextPage();
                }
                // Unfinished pages leave the folder in "queued" and skip inventory and Finish
                // until a later tick.
                if (index.Page < index.Pages) {
                    // Hold the generation until post-stat snapshots, uploads and records
                    // finish. A sequence-conflict retry is therefore idempotent rather than
                    // orphaning never-recorded uploads under a superseded generation token.
                    folder.Phase = "queued";
                    vault.Save(state);
                    Status("queued");
                    continue;
                }
                // The root is validated again after the scan. A failure leaves the scan
                // incomplete, which skips inventory and marks the error as configuration.
                try { Source.ValidateRoot(folder.Root); }
                catch (IOException) { index.Complete = false; folder.LastError = "configuration"; }
                catch (UnauthorizedAccessException) { index.Complete = false; folder.LastError = "configuration"; }
                if (index.Complete) {
                    // The inventory contains only entries seen in this scan generation, without
                    // duplicates.
                    var ids = folder.Files.Where(file => file.SeenGeneration == index.Generation).Select(file => file.Id).Distinct().ToArray();
                    if (remote.TryGetProperty("inventory_paging", out var paging) && paging.GetBoolean()) {
                        // The inventory scan id is started once and saved with the queue, so a
                        // restart reuses it.
                        if (index.Inventory == "") {
                            var start = await api.Call("inventory_start", new {
                                binding = folder.Binding, revision = folder.Revision, collector_epoch = folder.CollectorEpoch,
                                sequence = index.Sequence, request_key = index.Generation, request_generation = index.RequestGeneration
                            }, ct);
                            index.Inventory = start.GetProperty("scan").GetString()!;
                            index.InventoryPage = start.GetProperty("next_page").GetInt32();
                            queue.Save();
                        }
                        // Pages of 500 ids, rounded up. For example, 1201 ids give (1201+499)/500
                        // = 3 pages covering ids 0–499, 500–999 and 1000–1200. Zero ids give 0
                        // pages and go straight to commit.
                        var pages = (ids.Length + 499) / 500;
                        for (var page = index.InventoryPage; page < pages; page++) {
                            await api.Call("inventory_page", new {
                                binding = folder.Binding, revision = folder.Revision, collector_epoch = folder.CollectorEpoch,
                                scan = index.Inventory, page, source_ids = ids.Skip(page * 500).Take(500).ToArray()
                            }, ct);
                            // Progress is saved after each page, so a failure resumes at the first
                            // page not yet sent.
                            index.InventoryPage = page + 1;
                            queue.Save();
                        }
                        await api.Call("inventory_commit", new {
                            binding = folder.Binding, revision = folder.Revision, collector_epoch = folder.CollectorEpoch,
                            scan = index.Inventory, pages, observed = ids.Length, complete = true
                        }, ct);
                    } else if (ids.Length <= 10_000) {
                        // Compatibility for a rolling update where a new connector reaches an older server.
                        await api.Call("inventory", new {
                            binding = folder.Binding, revision = folder.Revision, collector_epoch = folder.CollectorEpoch, complete = true,
                            sequence = index.Sequence, source_ids = ids
                        }, ct);
                    } else {
                        // More than 10,000 ids cannot go to an older server in one call, so the
                        // scan stays incomplete instead.
                        index.Complete = false;
                    }
                }
                queue.Finish();
                folder.ErrorFiles = index.Failures;
                if (index.Complete) folder.LastError = "";
                // cloud_wait takes precedence over both ready and scan_incomplete.
                folder.Phase     = cloudWaiting ? "cloud_wait" : (index.Complete ? "ready" : "scan_incomplete");
                // The folder watch is told about the scan only when it completed, with the epoch
                // held in the index.
                if (index.Complete) FolderWatch.Scanned(folder.Root, index.WatchEpoch);
                folder.LastScan  = DateTime.UtcNow;
                vault.Save(state);
                Status(folder.Phase == "ready" ? "received" : folder.Phase);
            } catch (ApiError error) when (error.Code == "binding_removed" || error.Code == "binding_paused" || error.Code == "binding_changed" || error.Code == "collector_changed" || error.Code == "collector_standby") {
                // These errors stop only this folder. binding_removed also marks it removed; the
                // others pause it.
                if (error.Code == "binding_removed") folder.Removed = true;
                folder.RemotePaused = true;
                vault.Save(state);
                Status("remote_paused");
            }
        }
    }
    /// <summary>
    /// Sends a rotating window of up to 50 ledger copies that belong to this machine's bindings,
    /// sorted by snapshot name so the window is stable between calls. The cursor is kept per owner.
    /// Example: 120 copies with a cursor at 100 send items 100–119, and the cursor wraps to 120 %
    /// 120 = 0.
    /// </summary>
    async Task ConfirmPreservation(CancellationToken ct) {
        // Aggregate across durable folder bindings, because one machine may protect several.
        var bindings = state.Folders.Select(folder => folder.Binding).ToHashSet();
        var all = preservation.Items.Where(copy => bindings.Contains(copy.Binding))
            .OrderBy(copy => copy.Snapshot, StringComparer.Ordinal).ToArray();
        if (all.Length == 0) return;
        // The owner is the device id, or the active profile when there is no device id.
        var owner = state.Device != "" ? state.Device : state.ActiveProfile;
        // The modulo keeps a stale cursor in range after the ledger shrinks. For example, a stored
        // 130 with 120 copies restarts at 10.
        var cursor = state.PreservationCursors.GetValueOrDefault(owner) % all.Length;
        var batch = all.Skip(cursor).Take(50).ToArray();
        state.PreservationCursors[owner] = (cursor + batch.Length) % all.Length;
        var response = await api.Call("preservation_status", new {
            items = batch.Select(copy => new {
                key            = copy.Snapshot[..^4],
                binding        = copy.Binding,
                source         = copy.Source,
                request_key    = copy.Request,
                sequence       = copy.Sequence,
                path           = copy.RelativePath,
                record         = copy.Record,
                sha256         = copy.Sha256
            }).ToArray()
        }, ct);
        foreach (var proof in response.GetProperty("items").EnumerateArray()) {
            // The batch key is parsed as a 32-digit Guid and compared in its default hyphenated
            // form. A proof that matches nothing in the batch is rejected.
            var copy = batch.FirstOrDefault(c => Guid.ParseExact(c.Snapshot[..^4], "N").ToString()
                == proof.GetProperty("key").GetString());
            if (copy == null) throw new ApiError("invalid_response", 502);
            // A proof without both record and hash is skipped entirely, including its preserved
            // flag.
            if (!proof.TryGetProperty("record", out var record) || !proof.TryGetProperty("sha256", out var hash)) continue;
            if (hash.GetString() != copy.Sha256) throw new ApiError("invalid_response", 502);
            // The ledger copy takes on the returned record, and an empty record is rejected.
            var known = copy with { Record = record.GetString() ?? "" };
            if (known.Record == "") throw new ApiError("invalid_response", 502);
            preservation.Add(known);
            var folder = state.Folders.FirstOrDefault(folder => folder.Binding == copy.Binding);
            var entry = folder?.Files.FirstOrDefault(file => file.Id == copy.Source);
            if (entry != null && entry.Snapshot == copy.Snapshot && entry.Request == copy.Request &&
                entry.PendingHash == copy.Sha256) {
                // Commit only while this source still anchors the exact pending request,
                // preventing a stale proof from retiring different successor bytes.
                entry.Record = known.Record;
                // The proof's hash and size become the committed state, and the snapshot
                // timestamps become the verified file state.
                entry.Hash = copy.Sha256;
                entry.Size = copy.Size;
                entry.WriteTicks = entry.SnapshotWriteTicks;
                entry.HashVerifiedAt = entry.SnapshotCapturedAt;
                entry.Request = "";
                entry.PendingHash = "";
                entry.Snapshot = "";
                vault.SaveEntry(state, folder!, entry);
            }
            // Only an explicit preserved flag retires the ledger entry and deletes the encrypted
            // snapshot.
            if (proof.GetProperty("preserved").GetBoolean()) {
                preservation.Remove(known);
                EncryptedSnapshot.Remove(vault, copy.Snapshot);
            }
        }
    }
    /// <summary>
    /// Either resumes an existing encrypted snapshot tied to a pending request or captures a new
    /// one from the live file, then uploads it. A file that is unchanged, or whose hash matches the
    /// committed one, returns early without an upload. An IOException means the file is busy or
    /// changed, and Tick counts it as a failure.
    /// </summary>
    async Task Upload(FolderState folder, Candidate candidate, List<string> seen, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var existingRecord = byPath.GetValueOrDefault(candidate.Relative);
        // When resuming, the bytes come from the snapshot, so the root is not validated through
        // Source and the link checks wait until the snapshot fails to open.
        var canResume = existingRecord != null && existingRecord.Snapshot != "" && !existingRecord.SnapshotInvalid && existingRecord.Request != "";
        var root = canResume ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Root)) : Source.ValidateRoot(folder.Root);
        var canonical = Path.GetFullPath(candidate.FullPath);
        // The file must sit strictly below the root, and the separator makes C:\AB\x fail against
        // root C:\A. Source must also allow the path, and the relative path rebuilt with forward
        // slashes must equal candidate.Relative.
        if (!canonical.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Source.Allowed(candidate.Relative) ||
            Path.GetRelativePath(root, canonical).Replace('\\', '/') != candidate.Relative)
            throw new IOException("source_changed");
        EncryptedSnapshot.SnapshotStream? resumed = null;
        string expected = "";
        if (existingRecord is { Snapshot: not "", SnapshotInvalid: false, Request: not "" }) {
            try {
                // The snapshot is opened with binding|id as its context. If it cannot be read or
                // decrypted, it is marked invalid and the live file is read instead.
                resumed = EncryptedSnapshot.Open(vault, existingRecord.Snapshot, folder.Binding + "|" + existingRecord.Id, existingRecord.SnapshotSize);
                expected = existingRecord.PendingHash;
            } catch (Exception ex) when (ex is IOException or CryptographicException) {
                existingRecord.SnapshotInvalid = true;
                vault.SaveEntry(state, folder, existingRecord);
            }
        }
        if (resumed == null) {
            // The live file is read only from a valid root, and any linked directory between the
            // file and the folder root rejects the file.
            if (canResume) Source.ValidateRoot(folder.Root);
            for (var parent = new FileInfo(candidate.FullPath).Directory; parent != null && parent.FullName != folder.Root; parent = parent.Parent)
                if (parent.LinkTarget != null) throw new IOException();
            if (new FileInfo(candidate.FullPath).LinkTarget != null) throw new IOException();
            string? oldSnapshot = null;
            // FileShare.Read stops other processes from opening the file for writing while it is
            // hashed and captured.
            using var stream = new FileStream(candidate.FullPath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 480_000, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var fileInfo = new FileInfo(candidate.FullPath);
            // A size or write time that differs from what the scan recorded means the file changed
            // since it was listed.
            if (stream.Length != candidate.Size ||
                fileInfo.LastWriteTimeUtc.Ticks != candidate.WriteTicks)
                throw new IOException();
            var identity = Source.Identity(stream);
            // An identity match takes priority over the path match, so a renamed file keeps its
            // entry and id.
            if (identity != "") existingRecord = byIdentity.GetValueOrDefault(identity) ?? existingRecord;
            if (existingRecord == null) {
                existingRecord = new FileState();
                folder.Files.Add(existingRecord);
            }
            // A blocked entry is marked seen so inventory still lists it, but it is never
            // uploaded.
            if (existingRecord.Blocked) {
                seen.Add(existingRecord.Id);
                existingRecord.SeenGeneration = folder.ScanGeneration;
                Status("platform_removed");
                return;
            }
            var watchVersion = FolderWatch.Version(folder.Root, candidate.Relative);
            var priorSeen = existingRecord.SeenGeneration;
            existingRecord.SeenGeneration = folder.ScanGeneration;
            // Skips hashing only when the committed entry matches on path, size, time and
            // identity, was verified since the watch started and within 6 hours, and the watch
            // reports no change. For example, a verification from 7 hours ago forces a rehash.
            if (existingRecord.Record != "" && existingRecord.Request == "" && existingRecord.Path == candidate.Relative &&
                existingRecord.Size == candidate.Size && existingRecord.WriteTicks == candidate.WriteTicks &&
                identity != "" && existingRecord.Identity == identity && existingRecord.HashVerifiedAt >= FolderWatch.Started &&
                existingRecord.HashVerifiedAt > DateTime.UtcNow.AddHours(-6) && watchVersion == 0) {
                seen.Add(existingRecord.Id);
                // Saved only when the seen generation actually changed.
                if (priorSeen != existingRecord.SeenGeneration) vault.SaveEntry(state, folder, existingRecord);
                return;
            }
            var digest = await Source.Hash(stream, ct);
            expected = digest;
            // Content matching the committed hash only refreshes the verification time and
            // acknowledges the watch version; nothing is uploaded.
            if (existingRecord.Record != "" && existingRecord.Request == "" && existingRecord.Path == candidate.Relative && existingRecord.Hash == digest) {
                existingRecord.HashVerifiedAt = DateTime.UtcNow;
                FolderWatch.Acknowledge(folder.Root, candidate.Relative, watchVersion);
                seen.Add(existingRecord.Id);
                vault.SaveEntry(state, folder, existingRecord);
                return;
            }
            // Rewinds after hashing so the capture reads the whole file.
            stream.Position = 0;
            var capture = await EncryptedSnapshot.Capture(vault, stream, folder.Binding + "|" + existingRecord.Id, ct);
            fileInfo.Refresh();
            // The captured bytes must hash to the same digest, and the file must be unchanged
            // after capture; otherwise the new snapshot is deleted.
            if (capture.Sha256 != digest || fileInfo.Length != candidate.Size ||
                fileInfo.LastWriteTimeUtc.Ticks != candidate.WriteTicks) {
                EncryptedSnapshot.Remove(vault, capture.Name);
                throw new IOException();
            }
            oldSnapshot = existingRecord.Snapshot;
            existingRecord.Snapshot = capture.Name;
            existingRecord.SnapshotSize = capture.Length;
            existingRecord.SnapshotWriteTicks = candidate.WriteTicks;
            existingRecord.SnapshotWatchGeneration = watchVersion;
            existingRecord.SnapshotCapturedAt = DateTime.UtcNow;
            existingRecord.SnapshotInvalid = false;
            existingRecord.Identity = identity;
            // Reopens the new snapshot so the upload reads the encrypted copy instead of the live
            // file.
            resumed = EncryptedSnapshot.Open(vault, existingRecord.Snapshot, folder.Binding + "|" + existingRecord.Id, existingRecord.SnapshotSize);
            // The old snapshot is retired unless the preservation ledger still holds it.
            if (oldSnapshot != "" && oldSnapshot != existingRecord.Snapshot &&
                    preservation?.Items.Any(copy => copy.Snapshot == oldSnapshot) != true)
                EncryptedSnapshot.Remove(vault, oldSnapshot);
        }
        try {
            // A SHA-256 hex digest has 64 characters. This failure and any later one with the same
            // message mark the snapshot invalid in the catch below.
            if (existingRecord == null || expected.Length != 64 || resumed == null) throw new IOException("snapshot_integrity");
            seen.Add(existingRecord.Id);
            existingRecord.SeenGeneration = folder.ScanGeneration;
            if (existingRecord.Blocked) {
                Status("platform_removed");
                return;
            }
            // Keep one idempotent request through remote acceptance, chunk retrying,
            // and result/recording retrying. A brand new request is permitted only
            // After the previous one is cleared by a committed result.
            if (existingRecord.Request == "" || existingRecord.PendingHash != expected || existingRecord.Path != candidate.Relative ||
                    existingRecord.PendingRevision != folder.Revision) {
                // A new request key is issued only when none is pending or the hash, path or
                // revision changed. Otherwise the existing key is reused, so begin and chunk
                // retries stay idempotent.
                existingRecord.Request = Guid.NewGuid().ToString();
                existingRecord.PendingHash = expected;
                existingRecord.PendingSequence = folder.Sequence;
                existingRecord.PendingRevision = folder.Revision;
            }
            existingRecord.Path = candidate.Relative;
            byPath[existingRecord.Path] = existingRecord;
            if (existingRecord.Identity != "") byIdentity[existingRecord.Identity] = existingRecord;
            // The entry is saved before begin, so a crash after the service accepts the request
            // resumes with the same key.
            vault.SaveEntry(state, folder, existingRecord);
            folder.Phase = "uploading";
            (preservation ??= new(vault)).Add(new(folder.Binding, existingRecord.Id, existingRecord.Path, existingRecord.Request, existingRecord.PendingSequence, "", expected, existingRecord.Snapshot, resumed.Length));
            var response = await api.Call("begin", new {
                binding = folder.Binding,
                revision = folder.Revision,
                collector_epoch = folder.CollectorEpoch,
                path = existingRecord.Path,
                size = resumed.Length,
                sha256 = expected,
                source_id = existingRecord.Id,
                request_key = existingRecord.Request,
                sequence = existingRecord.PendingSequence
            }, ct);
            if (!response.GetProperty("complete").GetBoolean()) {
                var transfer = response.GetProperty("transfer").GetString()!;
                var position = response.GetProperty("next_position").GetInt32();
                var sentBytes = response.GetProperty("received").GetInt64();
                // The server's received byte count must lie within 0 and the snapshot length.
                if (sentBytes < 0 || sentBytes > resumed.Length) throw new ApiError("invalid_response", 502);
                // Resumes at the received byte offset. position counts chunks separately from
                // bytes; a 1,000,000-byte snapshot starting at 0 goes out as chunks of 480,000,
                // 480,000 and 40,000 bytes.
                resumed.Position = sentBytes;
                var buffer = new byte[480_000];
                int count;
                while ((count = await resumed.ReadAsync(buffer, ct)) > 0) {
                    // Pausing or removal stops the transfer with a cancellation that leaves the
                    // request and snapshot pending for a later resume.
                    if (state.Paused || folder.LocalPaused || folder.Removed) throw new OperationCanceledException();
                    var bytes = buffer.AsSpan(0, count).ToArray();
                    await api.Call("chunk", new {
                        transfer, position,
                        content = bytes,
                        sha256 = Source.Hash(bytes)
                    }, ct);
                    position++;
                    Status("uploading");
                }
                if (state.Paused || folder.LocalPaused || folder.Removed) throw new OperationCanceledException();
                response = await api.Call("finish", new { transfer }, ct);
            }
            // The entry keeps its request and snapshot, and the revision check above then issues a
            // new key under the new revision.
            if (response.TryGetProperty("superseded", out var superseded) && superseded.GetBoolean())
                // The binding changed mid way through this request. Retain durable pointer and restart later under the revised revision.
                throw new ApiError("request_superseded", 409);
            var record = response.GetProperty("record").GetString() ?? "";
            if (record == "") throw new ApiError("invalid_response", 502);
            // The ledger copy is recorded with the server's record before the entry commits, so
            // the snapshot stays tracked until the service reports it preserved.
            preservation.Add(new(folder.Binding, existingRecord.Id, existingRecord.Path, existingRecord.Request, existingRecord.PendingSequence, record, expected, existingRecord.Snapshot, resumed.Length));
            // Commits the uploaded state and clears the pending request. The entry drops its
            // snapshot reference while the ledger still holds the file.
            existingRecord.Hash         = expected;
            existingRecord.Record       = record;
            existingRecord.Request      = "";
            existingRecord.PendingHash  = "";
            existingRecord.Size         = resumed.Length;
            existingRecord.WriteTicks   = existingRecord.SnapshotWriteTicks;
            existingRecord.HashVerifiedAt = existingRecord.SnapshotCapturedAt;
            existingRecord.Snapshot     = "";
            vault.SaveEntry(state, folder, existingRecord);
            // Setting resumed to null makes the finally block a no-op for it.
            resumed.Dispose(); resumed = null;
            // Retain the temporary payload for later record acknowledgement/rehydration; remote acceptance is not durability proof.
            folder.PreservationCopies = preservation.Items.LongCount(copy => copy.Binding == folder.Binding);
            folder.PreservationBytes = preservation.Items.Where(copy => copy.Binding == folder.Binding).Sum(copy => copy.Size);
            // Acknowledges the watch version captured with this snapshot, not the current one.
            FolderWatch.Acknowledge(folder.Root, candidate.Relative, existingRecord.SnapshotWatchGeneration);
        } catch (IOException ex) when (ex.Message == "snapshot_integrity" && existingRecord != null) {
            // Marks the snapshot invalid so the next attempt captures a fresh one from the file.
            existingRecord.SnapshotInvalid = true;
            vault.SaveEntry(state, folder, existingRecord);
            throw;
        } finally { resumed?.Dispose(); }
    }
}
