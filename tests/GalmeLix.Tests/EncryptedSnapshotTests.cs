/*
 * Tests EncryptedSnapshot against a Vault in a temporary folder. Capture copies a source stream
 * into a file under the vault's snapshots folder and returns a receipt with its name, length and
 * SHA-256. Open reads that file back only for the same context string and length. Prune and
 * Vault.Forget delete snapshot files that nothing references, and Capture refuses to write when
 * the folder is at capacity.
 */
using System.Security.Cryptography;

namespace LordeRix.Tests;

public class EncryptedSnapshotTests
{
    /// <summary>
    /// 200,000 random bytes are written to source.bin and captured from an open stream, so a
    /// read-back can only match if it returns the captured content.
    /// </summary>
    static async Task<(Vault Vault, EncryptedSnapshot.Receipt Receipt, byte[] Original)> Captured(TempFolder temp, string context = "binding|file")
    {
        var original = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(temp.File("source.bin"), original);
        var vault = new Vault(temp.File("vault"));
        using var source = File.OpenRead(temp.File("source.bin"));
        return (vault, await EncryptedSnapshot.Capture(vault, source, context, default), original);
    }

    [Fact]
    public async Task UploadReadsTheCapturedBytesNotTheEditedFile()
    {
        using var temp = new TempFolder();
        var (vault, receipt, original) = await Captured(temp);
        Assert.Equal((original.LongLength, Source.Hash(original)), (receipt.Length, receipt.Sha256));
        // Overwriting the source after capture checks that Open reads the stored copy and not the
        // file on disk.
        File.WriteAllText(temp.File("source.bin"), "edited while in transit");

        using var snapshot = EncryptedSnapshot.Open(vault, receipt.Name, "binding|file", receipt.Length);
        using var read = new MemoryStream();
        await snapshot.CopyToAsync(read);
        Assert.Equal(original, read.ToArray());
        // A resume starts in the middle of a block and reads to the end in one call.
        snapshot.Position = 100_001;
        var tail = new byte[original.Length];
        // 200,000 − 100,001 = 99,999 bytes are expected from this single Read.
        Assert.Equal(original.Length - 100_001, snapshot.Read(tail));
        Assert.Equal(original[100_001..], tail[..(original.Length - 100_001)]);
    }

    [Fact]
    public async Task WrongContextAlteredOrCutSnapshotIsRefused()
    {
        using var temp = new TempFolder();
        var (vault, receipt, _) = await Captured(temp);
        // A context that differs from the one used at capture must already fail on Open.
        Assert.ThrowsAny<CryptographicException>(() => EncryptedSnapshot.Open(vault, receipt.Name, "binding|other", receipt.Length));
        // A declared length one byte short is caught on Open too, as an IOException whose message
        // is snapshot_integrity.
        Assert.Equal("snapshot_integrity", Assert.Throws<IOException>(() => EncryptedSnapshot.Open(vault, receipt.Name, "binding|file", receipt.Length - 1)).Message);

        var stored = Path.Combine(vault.DirectoryPath, "snapshots", receipt.Name);
        using (var file = new FileStream(stored, FileMode.Open, FileAccess.ReadWrite))
        {
            // Flipping the lowest bit of the middle byte keeps the file length, so Open still
            // succeeds and the damage must show while reading, as an IOException.
            file.Position = file.Length / 2;
            var value = file.ReadByte();
            file.Position--;
            file.WriteByte((byte)(value ^ 1));
        }
        using var snapshot = EncryptedSnapshot.Open(vault, receipt.Name, "binding|file", receipt.Length);
        await Assert.ThrowsAsync<IOException>(() => snapshot.CopyToAsync(Stream.Null));
    }

    [Fact]
    public async Task PruneKeepsWhatTheLedgerHoldsOrAFileEntryNames()
    {
        using var temp = new TempFolder();
        var vault = new Vault(temp.File("vault"));
        async Task<string> Capture() => (await EncryptedSnapshot.Capture(vault, new MemoryStream([1, 2, 3]), "context", default)).Name;
        var held = await Capture();
        var named = await Capture();
        await Capture();
        // A leftover .bin.tmp file is expected to be removed by Prune along with the third
        // capture.
        File.WriteAllText(Path.Combine(vault.DirectoryPath, "snapshots", Guid.NewGuid().ToString("N") + ".bin.tmp"), "left over");
        // held is kept through the preservation ledger and named through a file entry in State;
        // the third capture has neither.
        new PreservationLedger(vault).Add(new PreservationCopy("binding", "source", "a.md", "request", 1, "", new string('a', 64), held, 3));
        // The entry sits in a profile that is not the active one.
        var state = new State { Profiles = [new ProjectProfile { Id = "other", Folders = [new FolderState { Files = [new FileState { Snapshot = named }] }] }] };

        EncryptedSnapshot.Prune(vault, state);
        Assert.Equal(new[] { held, named }.Order(), Directory.GetFiles(Path.Combine(vault.DirectoryPath, "snapshots")).Select(Path.GetFileName).Order());
        // Sign-out forgets the state, and only what the ledger holds stays.
        vault.Forget();
        Assert.Equal([held], Directory.GetFiles(Path.Combine(vault.DirectoryPath, "snapshots")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CaptureWaitsWhenTheSnapshotsFolderIsFull()
    {
        using var temp = new TempFolder();
        var vault = new Vault(temp.File("vault"));
        var folder = Directory.CreateDirectory(Path.Combine(vault.DirectoryPath, "snapshots"));
        // A sparse file takes the folder to its capacity without writing 4 GiB.
        using (var full = File.Create(Path.Combine(folder.FullName, Guid.NewGuid().ToString("N") + ".bin"))) full.SetLength(4L * 1024 * 1024 * 1024);

        // With the folder already holding 4 GiB, even a one-byte capture is refused with
        // snapshot_capacity_wait, and no new file is left behind.
        var error = await Assert.ThrowsAsync<IOException>(() => EncryptedSnapshot.Capture(vault, new MemoryStream([1]), "context", default));
        Assert.Equal("snapshot_capacity_wait", error.Message);
        Assert.Single(folder.GetFiles());
    }
}
