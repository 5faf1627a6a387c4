/*
 * Keeps the set of preserved copies, keyed by Snapshot, in a user-scoped DPAPI-encrypted snapshot
 * file plus an append-only journal of add and remove changes. The constructor loads the snapshot
 * and replays the journal. Add and Remove each append one change through Save, which writes to
 * disk before updating memory and folds the journal into a new snapshot once it passes 4,000,000
 * bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeRix;

public sealed record PreservationCopy(
    string Binding,
    string Source,
    string RelativePath,
    string Request,
    long Sequence,
    string Record,
    string Sha256,
    string Snapshot,
    long Size);

public sealed class PreservationLedger
{
    private readonly string file;
    private readonly string journal;
    /// <summary>
    /// The longest encrypted change that Save writes and replay accepts.
    /// </summary>
    private const int MaxChangeLength = 16 * 1024;
    /// <summary>
    /// A later record with the same Snapshot key replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, PreservationCopy> items =
        new(StringComparer.Ordinal);
    public IReadOnlyCollection<PreservationCopy> Items => items.Values;

    public PreservationLedger(Vault vault)
    {
        file = Path.Combine(vault.DirectoryPath, "preservation.bin");
        journal = file + ".journal";
        if (File.Exists(file))
        {
            if (new FileInfo(file).Length > 100_000_000)
                throw new InvalidDataException("preservation_ledger");
            var stored = JsonSerializer.Deserialize<PreservationCopy[]>(
                ProtectedData.Unprotect(File.ReadAllBytes(file), null,
                    DataProtectionScope.CurrentUser)) ??
                throw new InvalidDataException();
            foreach (var copy in stored)
                items[copy.Snapshot] = copy;
        }
        if (!File.Exists(journal))
            return;
        var good = 0L;
        using (var stream = File.OpenRead(journal))
        using (var reader = new BinaryReader(stream))
        {
            // Each journal record is a 4-byte length followed by that many encrypted bytes of one
            // Change.
            while (stream.Position < stream.Length)
            {
                if (stream.Length - stream.Position < 4) break;
                var length = reader.ReadInt32();
                // A length outside 1 to 16,384 is treated as corruption, not a torn write, and
                // fails the load.
                if (length <= 0 || length > MaxChangeLength)
                    throw new InvalidDataException("preservation_ledger");
                // A record cut short at the end stops replay, leaving good at the end of the last
                // full record.
                if (stream.Length - stream.Position < length) break;
                var change = JsonSerializer.Deserialize<Change>(
                    ProtectedData.Unprotect(
                        reader.ReadBytes(length), null,
                        DataProtectionScope.CurrentUser)) ??
                    throw new InvalidDataException();
                Apply(change);
                good = stream.Position;
            }
        }
        // A torn trailing append is ignored and truncated from the journal.
        if (new FileInfo(journal).Length != good)
        {
            using var repair = new FileStream(
                journal, FileMode.Open, FileAccess.Write, FileShare.None);
            repair.SetLength(good);
            repair.Flush(true);
        }
    }

    private void Apply(Change change)
    {
        if (change.Kind == "add")
            items[change.Copy.Snapshot] = change.Copy;
        else if (change.Kind == "remove")
            items.Remove(change.Copy.Snapshot);
        else
            throw new InvalidDataException("preservation_ledger");
    }

    private sealed record Change(string Kind, PreservationCopy Copy);

    private void Save(Change change)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var data = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(change),
            null, DataProtectionScope.CurrentUser);
        // Replay refuses a longer change, so it is refused before it is written.
        if (data.Length > MaxChangeLength) throw new InvalidDataException("preservation_ledger");
        // The change reaches disk before Apply, so memory never holds a change the journal lacks;
        // if the append throws, nothing is applied.
        using (var stream = new FileStream(
            journal, FileMode.Append, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
            stream.Flush(true);
        }
        Apply(change);
        // The whole set goes to a flushed .new file, which replaces the snapshot before the
        // journal is deleted; a crash in between only replays changes already in the snapshot,
        // which is harmless because add and remove set or clear a key.
        if (new FileInfo(journal).Length > 4_000_000)
        {
            var encoded = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(items.Values.ToArray()),
                null, DataProtectionScope.CurrentUser);
            using (var next = new FileStream(
                file + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                next.Write(encoded);
                next.Flush(true);
            }
            File.Move(file + ".new", file, true);
            File.Delete(journal);
        }
    }

    public void Add(PreservationCopy value)
    {
        // For an existing key only fields other than Sha256, Binding, Source and Size may change,
        // and an identical record is not written again.
        if (items.TryGetValue(value.Snapshot, out var old))
        {
            if (old.Sha256 != value.Sha256 || old.Binding != value.Binding ||
                old.Source != value.Source || old.Size != value.Size)
                throw new InvalidDataException("preservation_receipt_changed");
            if (old == value)
                return;
        }
        Save(new Change("add", value));
    }

    public void Remove(PreservationCopy value)
    {
        // Removes only when the stored record equals the given one in every field.
        if (items.TryGetValue(value.Snapshot, out var old) && old == value)
            Save(new Change("remove", value));
    }
}
