/*
 * Persists the connector's State encrypted with DPAPI for the current user, and appends per-file
 * updates to a journal between full saves. A full save writes state.bin.new, keeps the old file as
 * state.bin.previous, moves the new file into place and then deletes the journal. Load decrypts
 * state.bin and replays the journal over it, which restores entries written with SaveEntry after
 * the last Save. FolderState and FileState are the serialized shapes, and Replay finds journaled
 * entries by folder RootKey and file Id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeRix;

public sealed class FileState
{
    /// <summary>
    /// Each entry gets its own Guid; Replay uses it to decide whether to replace an existing entry
    /// or append a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Identity { get; set; } = "";
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Record { get; set; } = "";
    public string Request { get; set; } = "";
    public string PendingHash { get; set; } = "";
    public string SeenGeneration { get; set; } = "";
    public long PendingSequence { get; set; }
    public int PendingRevision { get; set; }
    public long Size { get; set; }
    public long WriteTicks { get; set; }
    public bool Blocked { get; set; }
    public DateTime HashVerifiedAt { get; set; }
    public long SnapshotSize { get; set; }
    public long SnapshotWriteTicks { get; set; }
    public bool SnapshotInvalid { get; set; }
    public long SnapshotWatchGeneration { get; set; }
    public DateTime SnapshotCapturedAt { get; set; }
    public string Snapshot { get; set; } = "";
}

public sealed class FolderState
{
    public string Root { get; set; } = "";
    /// <summary>
    /// Replay matches journal records to folders by this key, and a record whose key matches no
    /// folder is dropped.
    /// </summary>
    public string RootKey { get; set; } = Guid.NewGuid().ToString();
    public string Label { get; set; } = "";
    public string Binding { get; set; } = "";
    public string SourceId { get; set; } = "";
    public int CollectorRevision { get; set; } = 1;
    public int CollectorEpoch { get; set; }
    public int Revision { get; set; } = 1;
    public bool CollectorActive { get; set; } = true;
    public bool ManifestRequired { get; set; }
    public bool Subfolders { get; set; } = true;
    public bool CloudDownload { get; set; }
    public bool MeteredPause { get; set; } = true;
    public bool LocalPaused { get; set; }
    public bool RemotePaused { get; set; }
    public bool Removed { get; set; }
    public bool RemovePending { get; set; }
    public bool RemovalConflict { get; set; }
    public int RemovalRevision { get; set; }
    public string CollectorName { get; set; } = "";
    public long Sequence { get; set; }
    public DateTime? LastScan { get; set; }
    public string Phase { get; set; } = "waiting";
    public string LastError { get; set; } = "";
    public string ScanGeneration { get; set; } = "";
    public long Discovered { get; set; }
    public long ErrorFiles { get; set; }
    public long PreservationCopies { get; set; }
    public long PreservationBytes { get; set; }
    public long Excluded { get; set; }
    public long Queued { get; set; }
    public long QueuedBytes { get; set; }
    public long ScanRequestGeneration { get; set; }
    public List<FileState> Files { get; set; } = [];
}

public sealed class Vault
{
    public readonly string DirectoryPath;
    readonly string file;

    public Vault(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELVINIX", "FolderConnector");
        file = Path.Combine(DirectoryPath, "state.bin");
    }

    public State Load()
    {
        if (!File.Exists(file)) return new State();
        // CurrentUser scope means only the user who wrote the file can decrypt it. A null JSON
        // result throws instead of yielding an empty state.
        var value = JsonSerializer.Deserialize<State>(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException();
        value.LoadProfiles();
        // Replay runs after LoadProfiles, so journal entries land in the loaded profiles' folders.
        Replay(value);
        return value;
    }

    static void RetryIo(Action operation)
    {
        // Retries IO and access errors with doubling delays of 50, 100, 200, 400 and 800 ms, then
        // 1000 ms three times, about 4.6 s in all. The ninth failure, or any other exception type,
        // propagates.
        for (var attempt = 0; ; attempt++)
            try { operation(); break; }
            catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException) && attempt < 8)
            {
                Thread.Sleep(Math.Min(1000, 50 * (1 << attempt)));
            }
    }

    public void Save(State value)
    {
        value.StoreCurrent();
        value.SchemaVersion = 3;
        Directory.CreateDirectory(DirectoryPath);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser);
        var pending = file + ".new";
        using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flush(true) puts the bytes on disk before this file replaces state.bin.
            stream.Flush(true);
        }
        // The previous copy is taken before the move overwrites state.bin.
        if (File.Exists(file)) RetryIo(() => File.Copy(file, file + ".previous", true));
        RetryIo(() => File.Move(pending, file, true));
        // The journal is deleted only after the move, because its entries are already part of the
        // state just written. A crash before this line leaves the journal to be replayed onto the
        // new file, where each entry replaces the one with the same Id.
        if (File.Exists(file + ".journal")) RetryIo(() => File.Delete(file + ".journal"));
    }

    public void Forget()
    {
        foreach (var suffix in new[] { "", ".previous", ".new", ".journal" })
            if (File.Exists(file + suffix))
                RetryIo(() => File.Delete(file + suffix));
        EncryptedSnapshot.Prune(this, null, true);
    }

    public void SaveEntry(State state, FolderState folder, FileState entry)
    {
        var record = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new JournalEntry(state.ActiveProfile, folder.RootKey, entry)), null, DataProtectionScope.CurrentUser);
        // Replay enforces the same 16,384-byte cap and rejects any larger length prefix.
        if (record.Length > 16_384) throw new InvalidDataException("journal_entry");
        using var stream = new FileStream(file + ".journal", FileMode.Append, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(stream);
        // Each record is framed as a 4-byte little-endian length followed by the encrypted bytes.
        writer.Write(record.Length);
        writer.Write(record);
        writer.Flush();
        // Flush(true) makes the appended record durable before the method returns.
        stream.Flush(true);
    }

    void Replay(State state)
    {
        var journal = file + ".journal";
        if (!File.Exists(journal)) return;
        long valid = 0;
        using (var stream = File.OpenRead(journal))
        using (var reader = new BinaryReader(stream))
            while (stream.Position < stream.Length)
            {
                // A tail shorter than a length prefix, or a body shorter than its prefix, is a
                // partial write from an interrupted append, and reading stops there.
                if (stream.Length - stream.Position < 4) break;
                var count = reader.ReadInt32();
                // A length outside 1–16,384 counts as corruption and aborts Load, unlike a short
                // tail.
                if (count is <= 0 or > 16_384) throw new InvalidDataException("journal_entry");
                if (stream.Length - stream.Position < count) break;
                var entry = JsonSerializer.Deserialize<JournalEntry>(ProtectedData.Unprotect(reader.ReadBytes(count), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException();
                // valid marks the end of the last record that decrypted and parsed; it moves
                // forward even when the record's profile or folder no longer exists.
                valid = stream.Position;
                var profile = state.Profiles.FirstOrDefault(p => p.Id == entry.Profile);
                var folder = profile?.Folders.FirstOrDefault(f => f.RootKey == entry.Root);
                if (folder is null) continue;
                var index = folder.Files.FindIndex(f => f.Id == entry.Entry.Id);
                if (index < 0) folder.Files.Add(entry.Entry); else folder.Files[index] = entry.Entry;
            }
        // Cuts off a partial tail so the next SaveEntry appends after a whole record. For example,
        // two 104-byte frames followed by 3 stray bytes give valid 208 against a length of 211,
        // and the file is cut to 208.
        if (new FileInfo(journal).Length != valid)
        {
            using var stream = new FileStream(journal, FileMode.Open, FileAccess.Write, FileShare.None);
            stream.SetLength(valid);
            stream.Flush(true);
        }
    }

    sealed record JournalEntry(string Profile, string Root, FileState Entry);
}
