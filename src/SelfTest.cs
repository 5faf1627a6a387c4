/*
 * Runs an end-to-end self-test of the folder-sync connector, using temporary folders under an
 * output directory, fake HTTP handlers or a loopback server, and synthetic credentials.
 * Integration drives a real Engine against a loopback origin read from a JSON fixture. Run works
 * offline and chains path filtering, vault encryption, a chunked upload that resumes after a lost
 * reply, dedup, rename, deletion and pause, then calls the helper suites for queues, snapshots,
 * multiple folders, profiles, sessions and manifest resume. Every assertion goes through Check,
 * which bumps one shared static counter and throws, so the first failure ends the run with
 * failure.txt and exit code 1.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace LordeRix;
/// <summary>Synthetic lifecycle verification; reads no private data.</summary>
public static class SelfTest
{
    /// <summary>Loopback integration against a synthetic fixture.</summary>
    public static async Task<int> Integration(string fixture, string output)
    {
        // The output directory is created before the try block, so failure.txt can still be
        // written if the fixture is missing or malformed.
        var dir = Path.GetFullPath(output); Directory.CreateDirectory(dir);
        try
        {
            // The fixture must supply origin, synthetic, binding and token. A missing property
            // throws and ends up in failure.txt like any failed check.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(fixture)); var f = doc.RootElement;
            var origin = new Uri(f.GetProperty("origin").GetString()!);
            // The loopback check runs before any HTTP call, so a fixture pointing at a
            // non-loopback origin stops the run before any network traffic.
            Check(origin.IsLoopback, "loopback only");
            Check(f.GetProperty("synthetic").GetBoolean(), "synthetic fixture required");
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps repeated runs from
            // sharing a source folder.
            var root = Path.Combine(dir, "synthetic-source-" + Guid.NewGuid().ToString("N"));
            // The non-ASCII file name carries Unicode path handling through the real server round
            // trip.
            Directory.CreateDirectory(root); var name = Path.Combine(root, "실험.md");
            // The binding ID comes from the fixture, so the loopback server must already know that
            // binding.
            var folder = new FolderState { Root = root, Label = "Synthetic", Binding = f.GetProperty("binding").GetString()!, MeteredPause = false };
            var state = new State { Token = f.GetProperty("token").GetString()!, Folders = [folder] };
            var vault = new Vault(Path.Combine(dir, "synthetic-vault"));
            // Passing a null handler together with the fixture origin means these requests really
            // travel over loopback HTTP, unlike the fake handlers used by Run.
            using var api = new Api(null, origin);
            var engine = new Engine(state, vault, api);
            // The header plus 600_123 filler characters makes the upload larger than the
            // 480_000-byte chunk size that the fake handlers use.
            var original = Encoding.UTF8.GetBytes("# Synthetic integration\n" + new string('s', 600123));
            File.WriteAllBytes(name, original);
            // The first tick must upload and leave a non-empty receipt on the single tracked file.
            await engine.Tick(CancellationToken.None);
            Check(folder.Files.Single().Record != "", "real HTTP receipt");
            var first = folder.Files.Single().Record;
            // An unchanged file on the second tick must keep the same record, which is the
            // server-side dedup check.
            await engine.Tick(CancellationToken.None);
            Check(folder.Files.Single().Record == first, "real HTTP dedup");
            // Policy is changed directly through the API. The expected revision 2 assumes the
            // fixture binding starts at 1, and folder.Revision is not updated locally here.
            var policy = await api.Call("configure", new { binding = folder.Binding, revision = folder.Revision, label = "Reviewed synthetic folder", policy = new { subfolders = true, cloud_download = false, metered_pause = false } });
            Check(policy.GetProperty("revision").GetInt32() == 2, "real HTTP policy revision");
            File.WriteAllText(name, "# Revised synthetic evidence");
            await engine.Tick(CancellationToken.None);
            Check(folder.Files.Single().Record != first, "real HTTP revision");
            // Writing the first bytes back must still produce a record different from the first
            // one, so reverting content counts as a new version.
            File.WriteAllBytes(name, original);
            await engine.Tick(CancellationToken.None);
            Check(folder.Files.Single().Record != first, "real HTTP reverted content version");
            var latest = folder.Files.Single().Record;
            // The source ID is kept to prove that reconnecting later reuses it instead of creating
            // a new source.
            var sourceId = folder.Files.Single().Id;
            var secondRoot = Path.Combine(dir, "synthetic-second"); Directory.CreateDirectory(secondRoot);
            File.WriteAllText(Path.Combine(secondRoot, "second.md"), "Synthetic second folder");
            // The second folder gets a fresh RootKey and no binding; the bind call supplies the
            // binding ID before the folder joins the state.
            var second = new FolderState { Root = secondRoot, RootKey = Guid.NewGuid().ToString(), Label = "Second", MeteredPause = false };
            var binding = await api.Call("bind", new { root_key = second.RootKey, label = second.Label, policy = new { metered_pause = false } });
            second.Binding = binding.GetProperty("binding").GetString()!; state.Folders.Add(second);
            await engine.Tick(CancellationToken.None);
            Check(second.Files.Single().Record != "", "second folder receives independently");
            // Unlink intent is recorded against the current revision and saved to the vault before
            // the tick, so the pending removal would survive a restart.
            folder.Removed = true; folder.RemovePending = true; folder.RemovalRevision = folder.Revision; vault.Save(state);
            await engine.Tick(CancellationToken.None);
            Check(!folder.RemovePending, "real HTTP per-folder unlink acknowledged");
            // Unlinking must leave the local file on disk and keep its last receipt.
            Check(File.Exists(name) && folder.Files.Single().Record == latest, "unlink preserves source and receipt");
            // Changing the second folder after the first is unlinked checks that the unlink is per
            // folder.
            File.WriteAllText(Path.Combine(secondRoot, "second.md"), "Second folder continues");
            await engine.Tick(CancellationToken.None);
            // Restore is sent with the local revision. The revision returned by the server is
            // written back and Removed is cleared, so the next tick syncs the folder again.
            var restore = await api.Call("restore", new { binding = folder.Binding, revision = folder.Revision, label = "Reviewed synthetic folder", policy = new { subfolders = true, cloud_download = false, metered_pause = false } });
            folder.Revision = restore.GetProperty("revision").GetInt32(); folder.Removed = false;
            await engine.Tick(CancellationToken.None);
            // The content equals the last uploaded version, so reconnecting must yield the same
            // source ID and record rather than a new upload.
            Check(folder.Files.Single().Id == sourceId && folder.Files.Single().Record == latest, "real HTTP reconnect reuses original source and record");
            // After the source is deleted, the final tick is only required to complete without
            // throwing.
            File.Delete(name);
            await engine.Tick(CancellationToken.None);
            // The checks counter is static and never reset, so running Integration and Run in one
            // process adds both totals into the reported number.
            File.WriteAllText(Path.Combine(dir, "result.json"), JsonSerializer.Serialize(new { ok = true, checks, synthetic_only = true, loopback_actual_http = true, real_account_used = false }));
            return 0;
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(dir, "failure.txt"), exception.ToString()); return 1; }
    }
    /// <summary>
    /// Shared by every suite and by the fake handlers, which also call Check, so assertions made on
    /// the server side are counted too.
    /// </summary>
    static int checks;
    /// <summary>
    /// The check name becomes the exception message, so failure.txt shows which expectation failed
    /// first.
    /// </summary>
    static void Check(bool condition, string name) { checks++; if (!condition) throw new InvalidOperationException(name); }
    /// <summary>Runs synthetic checks and writes only metadata to output.</summary>
    public static async Task<int> Run(string output)
    {
        // The directory and the main source root are created before the try block; only the checks
        // themselves are guarded.
        var dir = Path.GetFullPath(output); Directory.CreateDirectory(dir);
        var root = Path.Combine(dir, "synthetic-source-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // The queue and snapshot suites use their own folders and vaults, so running them
            // first leaves the main source root untouched.
            QueueChecks(dir);
            await SnapshotChecks(dir);
            // Allowed takes forward-slash relative paths. The rejected cases cover parent
            // traversal, dotfiles, key files, executables, dependency trees and backslash
            // separators.
            Check(Source.Allowed("실험/notes.md"), "unicode path");
            Check(!Source.Allowed("../secret.md"), "traversal");
            Check(!Source.Allowed(".env"), "hidden secret");
            Check(!Source.Allowed("key.pem"), "keys");
            Check(!Source.Allowed("a.exe"), "binary");
            Check(!Source.Allowed("node_modules/a.js"), "dependency tree");
            Check(!Source.Allowed("a\\b.md"), "separator");
            // Research and data formats must all pass the filter even though several of them are
            // binary.
            foreach (var extension in new[] { "py", "ipynb", "npy", "npz", "h5", "hdf5", "parquet", "pt", "pth", "onnx", "safetensors" })
                Check(Source.Allowed("research/sample." + extension), "archive data format " + extension);
            // Thirty-two "deep" segments plus the file name make a 33-segment path, which must
            // exceed the depth limit.
            Check(!Source.Allowed(string.Join("/", Enumerable.Repeat("deep", 32)) + "/file.md"), "bounded archive depth");
            // 600_123 random bytes split at 480_000 into two chunks: 480_000 bytes and 120_123
            // bytes.
            var original = RandomNumberGenerator.GetBytes(600_123);
            var source = Path.Combine(root, "실험.txt"); File.WriteAllBytes(source, original);
            // The .env file sits next to the real file, so a scan that counts exactly one file of
            // 600_123 bytes proves hidden files are excluded.
            File.WriteAllText(Path.Combine(root, ".env"), "synthetic credential");
            var folder = new FolderState { Root = root, Label = "Synthetic", Binding = Guid.NewGuid().ToString(), MeteredPause = false };
            var scan = Source.Inspect(folder);
            Check(scan.Complete && scan.Files.Count == 1 && scan.Bytes == original.Length, "preview excludes hidden");
            var vault = new Vault(Path.Combine(dir, "synthetic-state-" + Guid.NewGuid().ToString("N")));
            var state = new State { Token = "synthetic-token-do-not-use", Project = "Synthetic project", Folders = [folder] };
            vault.Save(state);
            // The token must round-trip through the vault while its plaintext never appears in the
            // state.bin bytes.
            Check(vault.Load().Token == state.Token, "DPAPI roundtrip");
            Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(vault.DirectoryPath, "state.bin"))).Contains(state.Token), "no plaintext token");
            // The Transport handler answers every request, so the loopback URI only fills the
            // request path and nothing listens on it.
            var handler = new Transport(folder.Binding); using var api = new Api(handler, new Uri("http://127.0.0.1:1"));
            var engine = new Engine(state, vault, api);
            // This flag makes Transport store the first chunk and then throw, which simulates a
            // reply lost after the server accepted it. The tick must let that exception escape.
            handler.LoseChunkReply = true;
            // If the tick succeeds instead, the explicit throw turns the missing failure into a
            // failed run.
            try { await engine.Tick(CancellationToken.None); throw new InvalidOperationException("expected lost response"); }
            catch (HttpRequestException) { }
            // The request key must be saved before the failure, otherwise a restart could not
            // resume the same transfer.
            Check(folder.Files.Single().Request != "", "pending saved");
            var pending = folder.Files.Single().Request;
            // State is reloaded from the vault and a new Engine is built, so the resume depends
            // only on what was persisted.
            state = vault.Load(); folder = state.Folders.Single(); engine = new Engine(state, vault, api);
            // Transport sees the same request key and keeps its 480_000 received bytes, then
            // reports next_position (480_000 + 479_999) / 480_000 = 1. Only the 120_123-byte tail
            // is sent, which gives Chunks 2 and Versions 1.
            await engine.Tick(CancellationToken.None);
            Check(handler.Versions == 1 && handler.Chunks == 2, "resume without duplicate chunks");
            // Every begin call recorded by the handler must carry the key that was saved before
            // the failure.
            Check(handler.Requests.Distinct().Count() == 1 && handler.Requests[0] == pending, "stable request on restart");
            // The stored hash must match the random bytes actually written, not a value computed
            // from metadata.
            Check(folder.Files.Single().Hash == Source.Hash(original), "actual bytes verified");
            // A tick with no change must not create another version.
            await engine.Tick(CancellationToken.None);
            Check(handler.Versions == 1, "unchanged dedup");
            // The rename stays inside the root; the check requires a single tracked file and no
            // upload, so identity follows the file rather than its path.
            var renamed = Path.Combine(root, "renamed.txt"); File.Move(source, renamed);
            await engine.Tick(CancellationToken.None);
            Check(folder.Files.Count == 1 && handler.Versions == 1, "stable Windows file identity on rename");
            File.WriteAllText(renamed, "new synthetic version");
            await engine.Tick(CancellationToken.None); Check(handler.Versions == 2, "new version");
            // Restoring the earlier bytes must count as a third version rather than being matched
            // against old history.
            File.WriteAllBytes(renamed, original); await engine.Tick(CancellationToken.None); Check(handler.Versions == 3, "content revert kept");
            // After deletion the inventory reports zero source IDs while Versions stays at 3, so a
            // local delete never removes uploaded versions.
            File.Delete(renamed); await engine.Tick(CancellationToken.None);
            Check(handler.Versions == 3 && handler.LastInventory == 0, "local deletion preserves remote");
            // With the root moved away the inventory count must not change, so an unreachable root
            // is never reported as an empty, complete listing.
            Directory.Move(root, root + "-unavailable");
            var inventories = handler.Inventories;
            await engine.Tick(CancellationToken.None);
            Check(handler.Inventories == inventories, "missing root is not complete inventory");
            // The root is moved back so later checks, and Forget, see the original source folder.
            Directory.Move(root + "-unavailable", root);

            // Only the connect host with a GUID-shaped project value is accepted, and the parser
            // returns that project value.
            Check(LaunchHint.Parse("belvinix-folder://connect?project=11111111-1111-1111-1111-111111111111") == "11111111-1111-1111-1111-111111111111",
                "project navigation hint");
            // Each rejected form must give an empty string: another scheme, a non-GUID project,
            // another host, a token parameter, or an extra parameter.
            foreach (var rejected in new[]
            {
                "https://evil.test/", "belvinix-folder://connect?project=../../private",
                "belvinix-folder://evil?project=11111111-1111-1111-1111-111111111111",
                "belvinix-folder://connect?token=secret",
                "belvinix-folder://connect?project=11111111-1111-1111-1111-111111111111&upload=true"
            })
                Check(LaunchHint.Parse(rejected) == "", "invalid navigation hint rejected");
            // While paused, a tick must make exactly one HTTP call, a status report, and upload
            // nothing.
            state.Paused = true; var calls = handler.Calls;
            var pausedVersions = handler.Versions;
            await engine.Tick(CancellationToken.None); Check(handler.Calls == calls + 1, "pause reports status without upload");
            Check(handler.Versions == pausedVersions, "pause preserves uploaded versions");
            // The vault lives outside the source root, so no state file may appear among the
            // user's files.
            Check(!File.Exists(Path.Combine(root, "state.bin")), "no state in source");
            // The remaining suites run in order; each makes its own folders under dir and adds to
            // the shared checks counter.
            await MultipleFolders(dir);
            ProfilesAndPublisher(dir);
            await WorkspaceSessions(dir);
            AccountSessions(dir);
            await ManifestResume(dir);
            // Forget must delete the credential state file while the user's .env in the source
            // root stays on disk.
            vault.Forget();
            Check(!File.Exists(Path.Combine(vault.DirectoryPath, "state.bin")), "forget app credentials only");
            Check(File.Exists(Path.Combine(root, ".env")), "source preserved");
            // The result file records only counts and flags; versions reflects the Transport
            // counter after the pause check.
            File.WriteAllText(Path.Combine(dir, "result.json"), JsonSerializer.Serialize(new { ok = true, checks, synthetic_only = true, real_account_used = false, versions = handler.Versions, resumed_after_lost_reply = true, dpapi_verified = true }));
            return 0;
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(dir, "failure.txt"), exception.ToString()); return 1; }
    }
    /// <summary>
    /// Covers scan paging, the persistent queue and its lock handling, status reporting, the update
    /// guards, the size of a chunk body, and journal repair for the preservation ledger and the
    /// vault.
    /// </summary>
    static void QueueChecks(string dir)
    {
        var root
            = Path.Combine(dir,
            "bulk-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        // The D6 format names the files 000000.txt to 010000.txt, which is 10_001 files, one past
        // 10_000.
        for (var id = 0; id < 10_001; id++) File.WriteAllText(Path.Combine(root,
            id.ToString("D6") + ".txt"), "synthetic");
        var folder = new FolderState { Root = root, Binding = Guid.NewGuid().ToString(), MeteredPause = false };
        var scan = Source.Inspect(folder);
        // TotalFiles must count every file, while the Files preview is capped at 1_000 entries.
        Check(scan.Complete && scan.TotalFiles == 10_001 && scan.Files.Count <= 1_000, "all 10001 files counted with bounded preview");
        var vault = new Vault(Path.Combine(dir, "queue-vault-" + Guid.NewGuid().ToString("N")));
        var queue = new ScanQueue(vault, folder, CancellationToken.None);
        // 10_001 files in 500-entry pages need 21 pages (20 full pages and one with a single
        // file), and the current page holds 500.
        Check(queue.Value.Files == 10_001 && queue.Value.Pages == 21 && queue.Current().Length == 500, "paged persistent queue beyond 10000");
        var generation = queue.Value.Generation;
        // Advancing past the first entry and reopening on the same vault must restore the same
        // generation at offset 1 instead of rescanning.
        var first = queue.Current()[0]; queue.Advance(first);
        var resumed = new ScanQueue(vault, folder, CancellationToken.None);
        Check(resumed.Value.Generation == generation && resumed.Value.Offset == 1, "queue resumes exact acknowledged position");

        // Exactly one index.bin must exist anywhere under the vault, otherwise Single throws.
        var index = Directory.GetFiles(vault.DirectoryPath, "index.bin", SearchOption.AllDirectories).Single();
        // The index is opened for read with FileShare.Read, which blocks writers until the
        // background task disposes the stream after 150 ms. Save runs during that window, and the
        // later check requires offset 1 to be persisted.
        using (var lockStream = new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var release = Task.Run(() =>
            {
                Thread.Sleep(150);
                lockStream.Dispose();
            });
            queue.Save();
            // The release task is awaited so the stream is closed before the using block disposes
            // it again.
            release.GetAwaiter().GetResult();
        }
        Check(new ScanQueue(vault, folder, CancellationToken.None).Value.Offset == 1,
            "temporary index lock preserves the exact queue cursor");

        // A status built with no folders must still carry upgrade_protocol 1.
        var upgradeProtocol = JsonSerializer.SerializeToElement(
            StatusReport.Create(true, [], null)).GetProperty("upgrade_protocol");
        Check(upgradeProtocol.GetInt32() == 1,
            "status reports explicit update compatibility protocol");

        // Any queue file other than the index must not contain the source root path as readable
        // UTF-8.
        var stored = Directory.GetFiles(Path.Combine(vault.DirectoryPath, "queues"), "*.bin", SearchOption.AllDirectories).First(p => !p.EndsWith("index.bin"));
        Check(!Encoding.UTF8.GetString(File.ReadAllBytes(stored)).Contains(root), "queue paths protected with DPAPI");

        // Apply must return 2 for a nonexistent, unsigned path handed in with the current process
        // ID, without running anything.
        Check(UpdateInstaller.Apply(Path.Combine(vault.DirectoryPath,
            "unsigned.msi"), Environment.ProcessId) == 2,
            "updater rejects arbitrary unsigned path before process execution");

        var publishedName = "GalmeLix-0.8.1-win-x64.msi";
        // Two calls with the same published name must return the same file name in different
        // directories.
        var firstCandidate = UpdateHealth.NewPackagePath(
            vault.DirectoryPath, publishedName);
        var secondCandidate = UpdateHealth.NewPackagePath(
            vault.DirectoryPath, publishedName);
        Check(Path.GetFileName(firstCandidate) == publishedName &&
              Path.GetFileName(secondCandidate) == publishedName,
              "installer caches retain the published source filename");
        Check(Path.GetDirectoryName(firstCandidate) !=
              Path.GetDirectoryName(secondCandidate),
              "repeated downloads have isolated folders without renaming the MSI");
        var traversalBlocked = false;
        // A backslash parent-directory name must throw InvalidDataException rather than leave the
        // cache directory.
        try { UpdateHealth.NewPackagePath(vault.DirectoryPath, "..\\other.msi"); }
        catch (InvalidDataException) { traversalBlocked = true; }
        Check(traversalBlocked, "installer cache rejects path traversal");

        // 480_000 bytes encode to 640_000 base64 characters. Repeated byte 251 encodes as "+/v7",
        // so a quarter of the text is '+'. The whole JSON body, with GUID and 64-character hash,
        // must stay under 700_000 bytes.
        Check(JsonSerializer.SerializeToUtf8Bytes(new { transfer = Guid.NewGuid().ToString(), position = 0, content = Enumerable.Repeat((byte)251, 480_000).ToArray(), sha256 = new string('a', 64) }).Length < 700_000, "binary base64 chunk fits server limit even with plus characters");

        var recovery = new PreservationLedger(vault);
        // The empty string and the 64-character hex value fill the record's fields; only the
        // binding and file name come from the test data.
        var record = new PreservationCopy(folder.Binding, Guid.NewGuid().ToString(), "sample.txt", Guid.NewGuid().ToString(), 1, "", new string('a', 64), Guid.NewGuid().ToString("N") + ".bin", 100);
        recovery.Add(record);
        // The second entry differs only in Record. After Forget and a reload, exactly that entry
        // must remain, so it replaced the first and logout leaves the ledger in place.
        var newerRecord = record with { Record = Guid.NewGuid().ToString() };
        recovery.Add(newerRecord);
        vault.Forget();
        var reloadedRecovery = new PreservationLedger(vault);
        Check(reloadedRecovery.Items.Single() == newerRecord, "server acceptance and logout retain independent preservation intent");
        // Appending one stray byte to the ledger journal simulates a torn write. A fresh ledger
        // must load despite it, and its next Remove must leave a journal that reloads as empty.
        using (var ledgerJournal = new FileStream(Path.Combine(vault.DirectoryPath, "preservation.bin.journal"), FileMode.Append))
        {
            ledgerJournal.WriteByte(1); ledgerJournal.Flush(true);
        }
        // A replayed torn tail is recovered by the next durable mutation.
        var repairedRecovery = new PreservationLedger(vault); repairedRecovery.Remove(newerRecord);
        Check(new PreservationLedger(vault).Items.Count == 0,
            "torn preservation journal tail repaired before later durable removal");

        // The vault journal gets the same test: SaveEntry appends an entry, a stray byte is added,
        // and the next SaveEntry after Load must still be read back as "accepted".
        var transferState = new State { Token = "synthetic", Folders = [folder] };
        vault.Save(transferState);
        var transferFile = new FileState { Path = "receipt.txt" };
        folder.Files.Add(transferFile); vault.SaveEntry(transferState, folder, transferFile);
        using (var stateJournal = new FileStream(Path.Combine(vault.DirectoryPath, "state.bin.journal"), FileMode.Append))
        {
            stateJournal.WriteByte(1); stateJournal.Flush(true);
        }
        transferState = vault.Load(); folder = transferState.Folders.Single(); transferFile = folder.Files.Single();
        transferFile.Record = "accepted"; vault.SaveEntry(transferState, folder, transferFile);
        var recovered = vault.Load().Folders.Single().Files.Single();
        Check(recovered.Record == "accepted",
            "transfer journal tail repaired before next append");
    }
    /// <summary>
    /// Checks encrypted upload snapshots: that they are independent of later source edits, can be
    /// seeked, are bound to a context, reject tampering and are pruned with the ledger. It then
    /// checks change detection by the watcher and by periodic rehashing.
    /// </summary>
    static async Task SnapshotChecks(string dir)
    {
        var sourceRoot = Path.Combine(dir,"snapshot-source-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sourceRoot);
        var source = Path.Combine(sourceRoot, "notes.txt");
        var original = RandomNumberGenerator.GetBytes(600_123);
        File.WriteAllBytes(source, original);
        var vault = new Vault(Path.Combine(dir,
            "snapshot-vault-" + Guid.NewGuid().ToString("N")));
        EncryptedSnapshot.Receipt receipt;
        // The source is opened with FileShare.Read during capture. The receipt gives the snapshot
        // Name, Length and Sha256 that Open and the ledger need later.
        using (var captured = new FileStream(source, FileMode.Open,
            FileAccess.Read, FileShare.Read))
        {
            receipt = await EncryptedSnapshot.Capture(vault, captured,
                "synthetic-context", CancellationToken.None);
        }
        Check(receipt.Sha256 == Source.Hash(original),
            "snapshot hashes captured bytes");
        // The source may be edited after capture.
        File.WriteAllText(source, "source edits remain possible during transmission");
        var snapshot = EncryptedSnapshot.Open(vault, receipt.Name,
            "synthetic-context", receipt.Length);
        using (snapshot)
        {
            using var read = new MemoryStream();
            await snapshot.CopyToAsync(read);
            Check(read.ToArray().SequenceEqual(original),
                "encrypted snapshot independent of source edits");
            // Seeking to 480_000, the end of the first chunk, must return exactly the remaining
            // 120_123 bytes, as a server-directed resume would need.
            snapshot.Position = 480_000;
            var tail = new byte[original.Length - 480_000];
            await snapshot.ReadExactlyAsync(tail, CancellationToken.None);
            Check(tail.SequenceEqual(original.Skip(480_000)),
                "snapshot seeks to server resume offset");
        }
        // Opening under a different context string must throw CryptographicException. Reaching the
        // explicit throw means the binding failed; Check(true) then counts the passed case.
        try
        {
            using var wrong = EncryptedSnapshot.Open(vault, receipt.Name,
                "another-project", receipt.Length);
            throw new InvalidOperationException("expected context binding");
        }
        catch (CryptographicException) { }
        Check(true, "snapshot key is DPAPI and source-context bound");

        var stored = Path.Combine(vault.DirectoryPath, "snapshots", receipt.Name);
        using (var stream = new FileStream(stored, FileMode.Open,
            FileAccess.ReadWrite))
        {
            // Flipping the low bit of the last stored byte damages the ciphertext without changing
            // its length.
            stream.Position = stream.Length - 1; var value = stream.ReadByte();
            stream.Position--; stream.WriteByte((byte)(value ^ 1));
        }
        // Only IOException is caught here, so the tampered snapshot must fail with that type,
        // either when opened or while it is read.
        try
        {
            var corrupt = EncryptedSnapshot.Open(vault, receipt.Name,
                "synthetic-context", receipt.Length);
            using (corrupt) await corrupt.CopyToAsync(Stream.Null);
            throw new InvalidOperationException("expected authentication failure");
        }
        catch (IOException) { }
        Check(true, "snapshot corruption rejected before affected plaintext transmission");
        // A ledger entry referencing the snapshot must keep it through Forget and a prune against
        // an empty State. Only after Remove may the prune delete it.
        var record = new PreservationCopy(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "notes.txt", Guid.NewGuid().ToString(), 1, "", receipt.Sha256, receipt.Name, receipt.Length);
        var ledger = new PreservationLedger(vault); ledger.Add(record);
        vault.Forget(); EncryptedSnapshot.Prune(vault, new State());
        Check(File.Exists(stored), "even damaged recovery ciphertext remains until explicit preservation acknowledgement");
        ledger.Remove(record); EncryptedSnapshot.Prune(vault, new State());
        Check(!File.Exists(stored), "only acknowledged or unreferenced generated ciphertext is pruned");
        // Watcher folders give an immediate detection signal; a bounded scan
        // remains as recovery if filesystem notifications are unavailable.
        var watcherRoot = Path.Combine(dir, "watcher-source-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(watcherRoot); var file = Path.Combine(watcherRoot, "sample.txt");
        File.WriteAllText(file, "first version");
        var folder = new FolderState { Root = watcherRoot, Binding = Guid.NewGuid().ToString(), MeteredPause = false };
        var state = new State { Token = "synthetic-token-do-not-use", Folders = [folder] };
        var stateVault = new Vault(Path.Combine(dir, "watcher-vault-" + Guid.NewGuid().ToString("N")));
        using var api = new Api(new Transport(folder.Binding), new Uri("http://127.0.0.1:1"));
        // The watcher is registered before the first tick, which uploads the first version and
        // sets the baseline hash.
        FolderWatch.Ensure(watcherRoot); await new Engine(state, stateVault, api).Tick(CancellationToken.None);
        var hash = folder.Files.Single().Hash;
        // Native filesystem notification, not a long scan, may learn of a
        // metadata-preserving rewrite within the watched tree.
        var stamp = File.GetLastWriteTimeUtc(file);
        // "first version" and "other version" are both 13 bytes, and the old write time is
        // restored, so size and timestamp look unchanged.
        File.WriteAllText(file, "other version"); File.SetLastWriteTimeUtc(file, stamp);
        // Polls up to 40 times at 50 ms, about 2 seconds, for the watcher to report a change.
        for (var i = 0; i < 40 && FolderWatch.Version(watcherRoot, "sample.txt") == 0; i++)
            await Task.Delay(50);
        Check(FolderWatch.Version(watcherRoot, "sample.txt") > 0,
            "real Windows watcher detects metadata-preserving content change");
        // Tick reads and uploads the current bytes.
        await new Engine(state, stateVault, api).Tick(CancellationToken.None);
        Check(folder.Files.Single().Hash != hash, "same size and mtime upload updated content");
        hash = folder.Files.Single().Hash;
        // Periodic verification is the backstop if a filesystem notification
        // is missed.
        FolderWatch.DisposeAll(); folder.Files.Single().HashVerifiedAt = DateTime.UtcNow.AddHours(-7);
        File.WriteAllText(file, "third version"); File.SetLastWriteTimeUtc(file, stamp);
        await new Engine(state, stateVault, api).Tick(CancellationToken.None);
        Check(folder.Files.Single().Hash != hash, "periodic verification repairs missed watcher changes");
    }
    /// <summary>
    /// Checks profile migration, switching, removal, pause repair, schema limits and the update
    /// trust check, using in-memory state and one vault.
    /// </summary>
    static void ProfilesAndPublisher(string dir)
    {
        // Only the legacy single-project fields are set, so LoadProfiles must wrap them in one
        // profile whose ID equals Device "a".
        var state = new State { Token = "synthetic-a", Device = "a", Project = "A", ProjectId = "p-a", Folders = [new FolderState { Binding = "a-folder" }] };
        state.LoadProfiles(); Check(state.Profiles.Count == 1 && state.ActiveProfile == "a", "legacy single project migration");
        state.Profiles.Add(new ProjectProfile { Id = "b", Device = "b", Project = "B", Token = "synthetic-b", Folders = [new FolderState { Binding = "b-folder" }] });
        // Selecting "b" must swap in that profile's token and folders, and selecting "a" again
        // must bring back the original binding.
        state.SelectProfile("b"); Check(state.Folders.Single().Binding == "b-folder" && state.Token == "synthetic-b", "project credentials isolated");
        state.SelectProfile("a"); Check(state.Folders.Single().Binding == "a-folder", "switch preserves folder IDs");
        // Saving and loading must keep both profiles and stamp SchemaVersion 3.
        var vault = new Vault(Path.Combine(dir, "profile-vault")); vault.Save(state); state = vault.Load();
        Check(state.Profiles.Count == 2 && state.SchemaVersion == 3, "multiple profiles DPAPI roundtrip");
        // Removing the current profile "a" must leave "b" as the only and current profile.
        state.RemoveCurrent(); Check(state.Device == "b" && state.Profiles.Count == 1, "disconnect preserves other project");
        state.Paused = true; state.Folders[0].LocalPaused = true;
        var profile = state.Profiles.Single();
        // A version-wait status with 8 failures and a retry one hour out simulates a connector
        // that was waiting for an update.
        profile.LastStatus = "connector_update_required"; profile.Failures = 8;
        profile.NextAttempt = DateTime.UtcNow.AddHours(1);
        // LoadProfiles must zero the failures and reset NextAttempt to DateTime.MinValue, while
        // the global and per-folder pauses stay set.
        state.LoadProfiles(); // Update/restart repair, never disconnect.
        Check(profile.Failures == 0 && profile.NextAttempt == DateTime.MinValue &&
            state.Paused && state.Folders[0].LocalPaused,
            "upgrade clears only version wait and preserves all user pauses");
        // A schema newer than the code must raise InvalidDataException instead of loading.
        state.SchemaVersion = 99;
        try { state.LoadProfiles(); throw new InvalidOperationException("expected future schema block"); }
        catch (InvalidDataException) { }
        // The running test executable itself must not pass the verified-update check.
        Check(!VerifiedUpdates.Trusted(Environment.ProcessPath),
            "unsigned or unpinned updates fail closed");
    }

    /// <summary>
    /// Checks account-context parsing, blocking of signed-out profiles, and sign-in batches against
    /// the WorkspaceUiTest fixture.
    /// </summary>
    static async Task WorkspaceSessions(string dir)
    {
        var state = WorkspaceUiTest.Fixture();
        var profile = state.Profiles[0]; var folder = profile.Folders[0]; var device = profile.Device;
        // The context carries device, account, project with its workspace path, grant, an ISO 8601
        // round-trip timestamp and empty binding and recent lists.
        var context = new { device, account = new { id = "synthetic", name = "Synthetic", email = "researcher@example.org" },
            project = new { id = profile.ProjectId,
                name = profile.Project,
                url = $"/workspace/scope/project/{profile.ProjectId}/" },
            grant = new { id = "grant", name = "Synthetic grant" },
            verified_at = DateTimeOffset.UtcNow.ToString("O"), bindings = Array.Empty<object>(), recent = Array.Empty<object>() };
        var contextJson = JsonSerializer.SerializeToElement(context);
        // Parse must return the account ID when the expected owner matches, and throw
        // InvalidDataException for another account.
        Check(WorkspaceContext.Parse(contextJson, profile, "synthetic").AccountId == "synthetic",
            "context verified owner");
        try { WorkspaceContext.Parse(contextJson, profile, "another-account"); throw new Exception("expected owner guard"); }
        catch (InvalidDataException) { }
        Check(true, "context rejects mismatched account");
        // A signed-out profile with revoke pending must produce zero HTTP calls in a tick,
        // whatever the global pause says.
        profile.SignedOut = true; profile.RevokePending = true;
        var handler = new Transport(folder.Binding); using var api = new Api(handler, new Uri("http://127.0.0.1:1"));
        await new Engine(state, new Vault(Path.Combine(dir, "signed-out-vault")),
            api).Tick(CancellationToken.None);
        Check(handler.Calls == 0, "signed-out profile cannot upload even if global pause cleared");
        // A 90-day signin connection for the same device and project carries a new token and the
        // same context.
        var connections = new[] { new { device, project = profile.ProjectId,
            project_title = profile.Project,
            expires_at = DateTimeOffset.UtcNow.AddDays(90).ToString("O"),
            token = "new-synthetic", purpose = "signin", context } };
        var signin = JsonSerializer.SerializeToElement(new { connections });
        state.AcceptSignin(signin);
        // The profile is looked up again by Id, so the checks read whatever object the state now
        // holds.
        profile = state.Profiles.First(v => v.Id == profile.Id);
        // ReferenceEquals requires the very same folder object to survive sign-in, not just an
        // equal binding ID.
        Check(ReferenceEquals(profile.Folders[0], folder) && profile.Folders[0].Binding == folder.Binding,
            "signin preserves exact folder objects and binding IDs");
        Check(!profile.SignedOut && !profile.RevokePending && state.Profiles.Count == 2,
            "signin restores selected account without deleting other project");
        // The fixture's other profile must keep its first folder paused through the sign-in.
        Check(state.Profiles.First(v => v.Id != profile.Id).Folders[0].LocalPaused,
            "signin preserves independent pause");
        // A batch naming a foreign device must throw, and the profile list must match the earlier
        // copy element by element.
        var beforeInvalid = state.Profiles.ToArray();
        try
        {
            state.AcceptSignin(JsonSerializer.SerializeToElement(new
            {
                connections = new[]
                {
                    new { device = "foreign-device", project = profile.ProjectId,
                        purpose = "signin", context }
                }
            }));
            throw new Exception("expected identity guard");
        }
        catch (InvalidDataException) { }
        Check(state.Profiles.SequenceEqual(beforeInvalid),
            "invalid batch leaves existing profiles untouched");

        // DPAPI storage round-trips the account context.
        var contextVault = new Vault(Path.Combine(dir, "context-vault"));
        contextVault.Save(state);
        var contextState = contextVault.Load();
        Check(contextState.Profiles.First(v => v.Id == profile.Id).Context?.AccountId == "synthetic" &&
            contextState.Profiles.Count == 2, "context DPAPI roundtrip");
    }

    /// <summary>A replacement upload preserves the imported file ID.</summary>
    static async Task ManifestResume(string dir)
    {
        var root = Path.Combine(dir, "manifest-source"); Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "notes.md"), "Changed after PC handover");
        var folder = new FolderState { Root = root, Binding = "synthetic-binding", MeteredPause = false, ManifestRequired = true };
        var state = new State { Token = "synthetic", Folders = [folder] };
        var vault = new Vault(Path.Combine(dir, "manifest-vault"));
        var handler = new ManifestTransport();
        using var api = new Api(handler, new Uri("http://127.0.0.1:1"));
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(handler.Sequence > 100, "replacement sequence exceeds imported per-file receipt");
        Check(folder.Files.Single().Id == "existing-id" && folder.Files.Single().Record == "new-record", "replacement preserves ID and accepts new version");
    }

    /// <summary>
    /// Checks that an account-only login keeps no projects or folders, survives the vault, refuses
    /// another account, does not duplicate and loads under schema 2.
    /// </summary>
    static void AccountSessions(string dir)
    {
        var state = new State();
        var session = Guid.NewGuid().ToString(); const string purpose = "account";
        var account = new
        {
            id = "synthetic-account",
            name = "Synthetic",
            email = "synthetic@example.org"
        };
        // The session is a fresh GUID and the token is 64 characters of 'a', expiring in 90 days,
        // with no project connections.
        var signin = JsonSerializer.SerializeToElement(new { purpose, account, session,
            token = new string('a', 64), expires_at = DateTimeOffset.UtcNow.AddDays(90).ToString("O"),
            connections = Array.Empty<object>() });
        state.AcceptAccount(signin);
        Check(state.Accounts.Count == 1 && state.Profiles.Count == 0 && state.Folders.Count == 0,
            "account login creates no project or folder");
        var stored = new Vault(Path.Combine(dir, "account-only-vault"));
        stored.Save(state); var reread = stored.Load();
        Check(reread.Accounts.Single().Session == session && reread.Profiles.Count == 0 &&
            reread.SchemaVersion == 3, "account-only DPAPI state roundtrip");
        // Passing "another-account" as the expected account must throw and leave the first session
        // and zero profiles unchanged.
        try { state.AcceptAccount(signin, "another-account"); throw new Exception("expected account guard"); }
        catch (InvalidDataException) { }
        Check(state.Accounts.Single().Session == session &&
            state.Profiles.Count == 0, "mismatched account cannot replace login");
        state.AcceptAccount(signin, "synthetic-account");
        Check(state.Accounts.Count == 1, "same account does not duplicate account cards");
        // Lowering SchemaVersion to 2 and reloading must keep the single account.
        state.SchemaVersion = 2; state.LoadProfiles();
        Check(state.Accounts.Count == 1, "prior schema remains readable without deleting account state");
    }
    /// <summary>
    /// Checks two folders under one token: shared intake, unlink across offline and lost-reply
    /// restarts, per-folder stopping, restore, removal from the server and rejection of stale
    /// unlinks.
    /// </summary>
    static async Task MultipleFolders(string dir)
    {
        var roots = new[] { Path.Combine(dir, "multi-a"), Path.Combine(dir, "multi-b") };
        foreach (var root in roots) { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "notes.md"), "Synthetic multi-folder source"); }
        var state = new State { Token = "synthetic-token-do-not-use", Folders = roots.Select(root => new FolderState { Root = root, Binding = Guid.NewGuid().ToString(), MeteredPause = false }).ToList() };
        var vault = new Vault(Path.Combine(dir, "multi-vault"));
        // MultipleTransport starts every binding at revision 1 and counts begin calls per binding.
        var handler = new MultipleTransport(state.Folders.Select(f => f.Binding));
        using var api = new Api(handler, new Uri("http://127.0.0.1:1"));
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(state.Folders.All(f => f.Files.Single().Record != ""), "multiple folders intake");
        var first = state.Folders[0]; var id = first.Files.Single().Id; var record = first.Files.Single().Record;
        // Unlink is requested at revision 1 while paused and then saved and reloaded. The Offline
        // flag makes the tick throw, and the pending flag must survive in the vault.
        first.Removed = true; first.RemovePending = true; first.RemovalRevision = 1; state.Paused = true;
        vault.Save(state); state = vault.Load(); handler.Offline = true;
        try { await new Engine(state, vault, api).Tick(CancellationToken.None); throw new InvalidOperationException("expected offline"); }
        catch (HttpRequestException) { }
        Check(vault.Load().Folders[0].RemovePending, "offline unlink persisted across restart");
        // With LoseReply set, the server records the removal, bumping the binding to revision 2,
        // and then throws. The retry finds the binding already removed, skips the revision check
        // and returns revision 2.
        handler.Offline = false; handler.LoseReply = true;
        try { await new Engine(state, vault, api).Tick(CancellationToken.None); throw new InvalidOperationException("expected lost unlink reply"); }
        catch (HttpRequestException) { }
        state = vault.Load(); await new Engine(state, vault, api).Tick(CancellationToken.None);
        first = state.Folders[0];
        Check(!first.RemovePending && first.Revision == 2, "unlink idempotent after lost reply while PC paused");
        state.Paused = false;
        // After unpausing and changing only the second folder, its begin count must reach 2
        // (initial plus change) while the removed first binding gets none.
        var before = handler.Begins.GetValueOrDefault(first.Binding);
        File.WriteAllText(Path.Combine(roots[1], "notes.md"), "Changed second folder");
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(handler.Begins.GetValueOrDefault(first.Binding) == before &&
            handler.Begins[state.Folders[1].Binding] == 2,
            "only selected folder stops");
        // Restore raises the server revision to 3. Because Begin returns source_id as the record,
        // an unchanged file keeps the same ID and record.
        var restore = await api.Call("restore", new { binding = first.Binding, revision = first.Revision });
        first.Revision = restore.GetProperty("revision").GetInt32(); first.Removed = false;
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(first.Files.Single().Id == id && first.Files.Single().Record == record,
            "reconnect preserves source and record IDs");
        // Marking the second binding removed on the server makes the next status report it
        // removed, which must set Removed locally.
        handler.Removed.Add(state.Folders[1].Binding);
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(state.Folders[1].Removed, "website removal reflected locally");
        // A stale unlink at revision 1 against server revision 3 gets binding_changed, which must
        // set RemovalConflict, keep the removal pending and leave the server state alone.
        first.Removed = true; first.RemovePending = true; first.RemovalRevision = 1;
        await new Engine(state, vault, api).Tick(CancellationToken.None);
        Check(first.RemovalConflict && first.RemovePending && !handler.Removed.Contains(first.Binding),
            "stale unlink never overwrites later restoration");
        Check(roots.All(root => File.Exists(Path.Combine(root, "notes.md"))), "unlink never deletes PC originals");
    }
    /// <summary>
    /// Fake server for ManifestResume: returns one imported file at sequence 100 and captures the
    /// sequence sent with begin.
    /// </summary>
    sealed class ManifestTransport : HttpMessageHandler
    {
        public long Sequence;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Splitting the absolute path on '/' puts an empty string first, so index 4 is the
            // fourth path segment, read as the action name.
            var action = request.RequestUri!.AbsolutePath.Split('/')[4];
            var body = request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(body); var value = document.RootElement;
            // Any action outside these four throws out of SendAsync, so an unexpected request
            // fails the tick.
            object response = action switch {
                "heartbeat" => new { bindings = new[] { new { id = "synthetic-binding", revision = 1, sequence = 0, active = true, removed = false } } },
                "manifest" => new { revision = 1, files = new[] { new { id = "existing-id", path = "notes.md", sha256 = new string('a', 64), record = "old-record", sequence = 100 } }, next_offset = (int?)null },
                "begin" => new { complete = true, record = "new-record" }.Also(_ => Sequence = value.GetProperty("sequence").GetInt64()),
                "inventory" => new { ok = true },
                _ => throw new InvalidOperationException(action) };
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(response)) };
        }
    }
    /// <summary>
    /// Fake server for MultipleFolders that keeps a revision and removed flag per binding and
    /// counts begin calls.
    /// </summary>
    sealed class MultipleTransport(IEnumerable<string> bindings) : HttpMessageHandler
    {
        public bool Offline, LoseReply; public readonly Dictionary<string,int> Revisions = bindings.ToDictionary(id => id, _ => 1);
        public readonly HashSet<string> Removed = [];
        public readonly Dictionary<string,int> Begins = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken ct)
        {
            if (Offline) throw new HttpRequestException("synthetic offline");
            var action = message.RequestUri!.AbsolutePath.Split('/')[4];
            var body = message.Content == null ? "{}" : await message.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(body);
            var input = document.RootElement;
            var status = System.Net.HttpStatusCode.OK;
            // Requests without a binding property use an empty string, which is enough for state
            // and heartbeat.
            var binding = input.TryGetProperty("binding", out var named) ? named.GetString() : "";
            object response = action switch {
                "state" or "heartbeat" => new
                {
                    bindings = Revisions.Select(kv => new { id = kv.Key, revision = kv.Value, sequence = 0,
                        active = !Removed.Contains(kv.Key), removed = Removed.Contains(kv.Key) })
                },
                "remove" => ConfirmRemoval(),
                "restore" => Restore(),
                "begin" => Begin(),
                "inventory" => new { deleted_from_belvinix = 0 },
                _ => throw new InvalidOperationException("unexpected multiple-folder action") };
            object ConfirmRemoval()
            {
                // A same-revision retry is safe after a lost response. A stale
                // action is rejected so it cannot undo a later restoration.
                if (!Removed.Contains(binding))
                {
                    var revision = input.GetProperty("revision").GetInt32();
                    if (revision != Revisions[binding])
                    {
                        status = System.Net.HttpStatusCode.BadRequest;
                        return new { error = "binding_changed" };
                    }
                }
                // Add returns true only the first time, so a retried removal leaves the revision
                // where the first call put it.
                if (Removed.Add(binding)) Revisions[binding]++;
                var value = new { binding, revision = Revisions[binding], removed = true };
                // The lost reply is raised once, after the removal and revision bump are recorded,
                // which is why the retry sees an already-removed binding.
                if (LoseReply)
                {
                    LoseReply = false;
                    throw new HttpRequestException("synthetic accepted unlink reply lost");
                }
                return value;
            }
            // Restore always increments the revision, even when the binding was not removed.
            object Restore() { Removed.Remove(binding); return new { binding, revision = ++Revisions[binding] }; }
            object Begin()
            {
                Check(!Removed.Contains(binding), "no uploads to removed binding");
                Begins[binding] = Begins.GetValueOrDefault(binding) + 1;
                // The record echoes source_id, so a file's record equals its source ID, which the
                // reconnect check relies on.
                return new { complete = true, record = input.GetProperty("source_id").GetString() };
            }
            // status is set inside ConfirmRemoval while the switch is evaluated, so a rejected
            // unlink comes back as 400 with its error body.
            return new(status) { Content = new StringContent(JsonSerializer.Serialize(response), Encoding.UTF8, "application/json") };
        }
    }
    /// <summary>
    /// Fake server for Run and the watcher test. It handles one transfer at a time and mirrors a
    /// resumable chunk protocol with 480_000-byte positions.
    /// </summary>
    sealed class Transport : HttpMessageHandler
    {
        /// <summary>
        /// The public counters are what Run's checks read; Requests logs every request key received
        /// by begin.
        /// </summary>
        private readonly string binding; public bool LoseChunkReply; public int Calls, Chunks, Versions; public int LastInventory, Inventories; public List<string> Requests = [];
        /// <summary>
        /// The server side of the current transfer: expected size, transfer ID, request key,
        /// finished hash, record and received bytes.
        /// </summary>
        private long expected; private string transfer = "", request = "", hash = "", record = ""; private MemoryStream bytes = new();
        public Transport(string binding) => this.binding = binding;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken ct)
        {
            // Every call counts, heartbeats and inventories included, and must be loopback with
            // the synthetic bearer token.
            Calls++; Check(message.RequestUri!.IsLoopback, "test transport only");
            Check(message.Headers.Authorization?.Parameter == "synthetic-token-do-not-use", "bearer");
            var action = message.RequestUri.AbsolutePath.Split('/')[4];
            var body = message.Content == null ? "{}" : await message.Content.ReadAsStringAsync(ct);
            using var json = JsonDocument.Parse(body); var value = json.RootElement;
            object response = action switch
            {
                "heartbeat" => new { bindings = new[] { new { id = binding, active = true, revision = 1, sequence = 0 } } },
                "begin" => BeginTransfer(value),
                "chunk" => WriteChunk(value),
                "finish" => Finish(),
                "inventory" => Inventory(value),
                _ => throw new InvalidOperationException("unexpected test action")
            };
            return new(System.Net.HttpStatusCode.OK){ Content = new StringContent(
                JsonSerializer.Serialize(response), Encoding.UTF8, "application/json") };
        }
        /// <summary>
        /// A new transfer starts only when both the request key and the SHA-256 differ from the
        /// current ones. Otherwise the existing progress is reported, or the finished record
        /// returned.
        /// </summary>
        object BeginTransfer(JsonElement value)
        {
            var next = value.GetProperty("request_key").GetString()!; Requests.Add(next);
            if (next != request && value.GetProperty("sha256").GetString() != hash)
            {
                request = next; transfer = Guid.NewGuid().ToString(); expected = value.GetProperty("size").GetInt64();
                bytes = new(); record = "";
            }
            // next_position is the ceiling of the received bytes over 480_000: 0 bytes give 0, and
            // 480_000 bytes give (480_000 + 479_999) / 480_000 = 1.
            return record == "" ? new { complete = false, transfer, received = bytes.Length, next_position = (int)((bytes.Length + 479_999) / 480_000) }
                : new { complete = true, record };
        }
        /// <summary>
        /// Each chunk's hash must match its content, and its position must equal the next expected
        /// index, so chunks arrive in order with no repeats.
        /// </summary>
        object WriteChunk(JsonElement value)
        {
            var chunk = Convert.FromBase64String(value.GetProperty("content").GetString()!);
            Check(Source.Hash(chunk) == value.GetProperty("sha256").GetString(), "chunk hash");
            Check(value.GetProperty("position").GetInt32() == (int)((bytes.Length + 479_999) / 480_000), "chunk order");
            // The bytes are appended before the optional lost-reply throw, so the server keeps the
            // chunk even though the client sees a failure.
            bytes.Write(chunk); Chunks++;
            if (LoseChunkReply) { LoseChunkReply = false; throw new HttpRequestException("synthetic reply lost after acceptance"); }
            return new { ok = true };
        }
        object Finish()
        {
            // Finish requires exactly the announced size and stores the hash, so a later begin
            // with the same content does not reset the transfer.
            Check(bytes.Length == expected, "file length"); hash = Source.Hash(bytes.ToArray());
            record = Guid.NewGuid().ToString(); Versions++;
            return new { complete = true, record };
        }
        object Inventory(JsonElement value)
        {
            // LastInventory holds how many source IDs the client still reports; Inventories counts
            // the calls.
            LastInventory = value.GetProperty("source_ids").GetArrayLength(); Inventories++;
            return new { deleted_from_belvinix = 0 };
        }
    }
}
/// <summary>
/// Runs an action on a value for its side effect and returns the value unchanged, so
/// ManifestTransport can capture the begin sequence inside a switch expression.
/// </summary>
static class Extensions { public static T Also<T>(this T value, Action<T> action) { action(value); return value; } }
