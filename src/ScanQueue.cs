/*
 * Keeps a resumable scan of one folder as DPAPI-encrypted JSON: an index file plus pages of up to
 * 500 candidates each. These live in a per-folder directory named by the SHA-256 of the folder's
 * binding. The constructor resumes an existing unfinished index only if it matches the root hash,
 * revision and collector epoch and is under two days old. Otherwise it deletes old page files and
 * enumerates the source again. Callers then read Current, call Advance for each item, NextPage at
 * the end of a page and Finish when done. Each of these saves the index at once, so progress
 * survives interruption.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;

namespace LordeRix;

/// <summary>
/// Page and Offset form the read cursor across Pages page files. Generation is part of each page
/// file name.
/// </summary>
public sealed class QueueIndex {
    public string Generation { get; set; } = Guid.NewGuid().ToString();
    public string RootHash { get; set; } = "";
    public int Revision { get; set; }
    public int Epoch { get; set; }
    public long Sequence { get; set; }
    public int Pages { get; set; }
    public int Page { get; set; }
    public int Offset { get; set; }
    public long Files { get; set; }
    public long Bytes { get; set; }
    public long Processed { get; set; }
    public long ProcessedBytes { get; set; }
    public long Excluded { get; set; }
    public long Failures { get; set; }
    public bool Finished { get; set; }
    public bool Complete { get; set; } = true;
    public int InventoryPage { get; set; }
    public string Inventory { get; set; } = "";
    public long WatchEpoch { get; set; }
    public long RequestGeneration { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
}

public sealed class ScanQueue {
    private readonly string directory, index;
    public QueueIndex Value { get; private set; } = new();
    public ScanQueue(Vault vault, FolderState folder, CancellationToken ct) {
        var folderId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(folder.Binding)));
        directory = Path.Combine(vault.DirectoryPath, "queues", folderId);
        Directory.CreateDirectory(directory);
        index = Path.Combine(directory, "index.bin");
        var root = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(folder.Root)));
        if (File.Exists(index)) {
            Value = Read<QueueIndex>(index);
            // A corrupt index is rejected with an exception rather than rebuilt. Page equal to
            // Pages is allowed and means every page has been consumed.
            if (Value.Pages < 0 || Value.Pages > 20000 || Value.Page < 0 || Value.Page > Value.Pages || Value.Processed < 0 || Value.Processed > Value.Files)
                throw new InvalidDataException("queue_index");
            if (!Value.Finished && Value.RootHash == root && Value.Revision == folder.Revision && Value.Epoch == folder.CollectorEpoch && Value.Created > DateTime.UtcNow.AddDays(-2)) return;
        }
        // This deletes only files named "<guid>-<number>.bin", which are page files. "index.bin"
        // has no dash, so it is kept.
        foreach (var old in new DirectoryInfo(directory).EnumerateFiles("*.bin").Take(20001)) {
            var stem = Path.GetFileNameWithoutExtension(old.Name).Split('-');
            if (stem.Length == 2 && Guid.TryParseExact(stem[0], "N", out _) && int.TryParse(stem[1], out _)) old.Delete();
        }
        // This increments the folder's Sequence in place. The new index also gets a fresh
        // Generation from its initializer.
        Value = new QueueIndex { RootHash = root, Revision = folder.Revision, Epoch = folder.CollectorEpoch, Sequence = ++folder.Sequence,
            WatchEpoch = FolderWatch.Epoch(folder.Root), RequestGeneration = folder.ScanRequestGeneration };
        var summary = new Scan();
        var batch = new List<Candidate>(500);
        long retained = 0;
        folder.Phase = "scanning";
        foreach (var item in Source.Enumerate(folder, summary, ct)) {
            batch.Add(item);
            // The estimate adds up over the whole scan and is never reset per batch. For example,
            // a 100-character path with a 40-character relative path costs 200 + 80 + 256 = 536,
            // so about 186,000 such items reach the limit.
            retained += item.FullPath.Length * 2L + item.Relative.Length * 2L + 256L;
            if (retained > 100000000) throw new IOException("queue_capacity_wait");
            // Pages is post-incremented, so page numbers start at 0.
            if (batch.Count == 500) { Write(PagePath(Value.Pages++), batch); batch.Clear(); }
        }
        if (batch.Count > 0) Write(PagePath(Value.Pages++), batch);
        Value.Files = summary.TotalFiles;
        Value.Bytes = summary.TotalBytes;
        Value.Excluded = summary.ExcludedFiles;
        Value.Complete = summary.Complete;
        // The index is written only after all pages exist.
        Save();
    }
    string PagePath(int page) => Path.Combine(directory, Guid.Parse(Value.Generation).ToString("N") + "-" + page + ".bin");
    /// <summary>
    /// This returns an empty array once the cursor is past the last page. It throws for a page over
    /// 500 items or an Offset outside 0 to the page length.
    /// </summary>
    public Candidate[] Current() => Value.Page >= Value.Pages ? [] : Read<Candidate[]>(PagePath(Value.Page)) is { Length: <= 500 } page && Value.Offset >= 0 && Value.Offset <= page.Length ? page : throw new InvalidDataException("queue_page");
    public void Save() => Write(index, Value);
    /// <summary>
    /// Every processed item causes a full encrypted rewrite of the index.
    /// </summary>
    public void Advance(Candidate item) { Value.Offset++; Value.Processed++; Value.ProcessedBytes += item.Size; Save(); }
    public void NextPage() { Value.Page++; Value.Offset = 0; Save(); }
    public void Finish() { Value.Finished = true; Save(); }
    static void Write<T>(string path, T data) {
        var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser);
        using (var stream = new FileStream(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(encrypted); stream.Flush(true); }
        // The temporary file is flushed to disk before it replaces the target. The move is retried
        // up to 8 times, sleeping 50, 100, 200, 400, 800, 1000, 1000 and 1000 ms. A ninth failure
        // is thrown to the caller.
        for (var attempt = 0; ; attempt++) try { File.Move(path + ".new", path, true); break; } catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 8) { Thread.Sleep(Math.Min(1000, 50 << attempt)); }
    }
    static T Read<T>(string path) where T : class {
        var info = new FileInfo(path);
        // The 4,000,000-byte cap is checked before reading. Unprotect uses the current user's
        // scope, and a null deserialization result is also treated as corrupt.
        if (info.Length > 4000000) throw new InvalidDataException("queue_page");
        return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("queue_page");
    }
}
