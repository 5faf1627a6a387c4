/*
 * Runs single Engine ticks for a folder bound to the loopback FolderService started in-process,
 * with the service's token in State and a Vault in a temporary folder, then checks the file
 * entries and the folder's error fields.
 */
namespace LordeRix.Tests;

public class EngineTests
{
    [Fact]
    public async Task PendingSnapshotThatCannotOpenIsNotReplacedByALinkedRootsFile()
    {
        using var temp = new TempFolder();
        var real = Directory.CreateDirectory(temp.File("real")).FullName;
        File.WriteAllText(Path.Combine(real, "sample.txt"), "reached through a link");
        // root is a symbolic link to real, so sample.txt can only be reached through the link.
        var root = Directory.CreateSymbolicLink(temp.File("root"), real).FullName;
        var (origin, binding, token) = FolderService.FolderService.Start();
        // The snapshot name was never captured, so it cannot open; SnapshotSize 22 is the length
        // of the text written to sample.txt.
        var entry = new FileState { Path = "sample.txt", Request = Guid.NewGuid().ToString(), Snapshot = Guid.NewGuid().ToString("N") + ".bin", SnapshotSize = 22 };
        var folder = new FolderState { Root = root, Binding = binding, MeteredPause = false, Files = [entry] };
        using var api = new Api(null, new Uri(origin));

        await new Engine(new State { Token = token, Folders = [folder] }, new Vault(temp.File("vault")), api).Tick(default);
        // The linked file must not be read in place of the snapshot: no hash or record is set, and
        // the folder error is configuration.
        Assert.Equal(("", ""), (entry.Hash, entry.Record));
        Assert.Equal("configuration", folder.LastError);
    }

    [Fact]
    public async Task AnUnreadableQueuedFileIsPassedOverAndTheScanGoesOn()
    {
        using var temp = new TempFolder();
        var root = Directory.CreateDirectory(temp.File("root")).FullName;
        // One tick takes 64 files, so the 65th stays queued for the next one.
        for (var i = 0; i < 65; i++) File.WriteAllText(Path.Combine(root, $"file{i}.txt"), $"content {i}");
        var (origin, binding, token) = FolderService.FolderService.Start();
        var folder = new FolderState { Root = root, Binding = binding, MeteredPause = false };
        var state = new State { Token = token, Folders = [folder] };
        var vault = new Vault(temp.File("vault"));
        using var api = new Api(null, new Uri(origin));
        await new Engine(state, vault, api).Tick(default);
        // After the first tick, the one file without an entry is the file still queued.
        var queued = Directory.GetFiles(root).Select(Path.GetFileName).Except(folder.Files.Select(f => f.Path)).Single()!;
        // A directory in the queued file's place cannot be opened for reading.
        File.Delete(Path.Combine(root, queued));
        Directory.CreateDirectory(Path.Combine(root, queued));

        await new Engine(state, vault, api).Tick(default);
        // The second tick counts one error file and reports busy, while the 64 files from the
        // first tick keep their records.
        Assert.Equal((1, "busy"), (folder.ErrorFiles, folder.LastError));
        Assert.Equal(64, folder.Files.Count(f => f.Record != ""));
    }
}
