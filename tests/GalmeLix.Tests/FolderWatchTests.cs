/*
 * Checks FolderWatch for a given root: Ensure starts a watcher, Version and Acknowledge track
 * changes per file, and Epoch, Scanned and Dirty track whether the whole folder needs a rescan.
 * Retain keeps only the listed roots. The calls are static, so each test ends with DisposeAll in
 * finally to close its watchers before the next test.
 */
namespace LordeRix.Tests;

public class FolderWatchTests
{
    /// <summary>
    /// Polls every 50 ms for up to 100 tries, about five seconds, then asserts once more, so an
    /// event that never arrives fails the test rather than hanging it.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task ChangeKeepingSizeAndTimeIsUploadedOnTheNextTick()
    {
        using var temp = new TempFolder();
        var root = Directory.CreateDirectory(temp.File("root")).FullName;
        var file = Path.Combine(root, "sample.txt");
        File.WriteAllText(file, "first version");
        var (origin, binding, token) = FolderService.FolderService.Start();
        var folder = new FolderState { Root = root, Binding = binding, MeteredPause = false };
        var state = new State { Token = token, Folders = [folder] };
        var vault = new Vault(temp.File("vault"));
        using var api = new Api(null, new Uri(origin));
        try
        {
            FolderWatch.Ensure(root);
            await new Engine(state, vault, api).Tick(default);
            var (hash, record) = (folder.Files.Single().Hash, folder.Files.Single().Record);
            var stamp = File.GetLastWriteTimeUtc(file);
            File.WriteAllText(file, "other version");
            // first version and other version are both 13 characters, and the old write time is
            // put back, so size and time match and only the watcher event shows the change.
            File.SetLastWriteTimeUtc(file, stamp);
            await Until(() => FolderWatch.Version(root, "sample.txt") > 0);
            // The time restore raises its own event just after the write.
            await Task.Delay(300);

            await new Engine(state, vault, api).Tick(default);
            Assert.NotEqual(hash, folder.Files.Single().Hash);
            Assert.NotEqual(record, folder.Files.Single().Record);
            // The upload on this tick must acknowledge the change, so the version returns to 0.
            Assert.Equal(0, FolderWatch.Version(root, "sample.txt"));
        }
        finally { FolderWatch.DisposeAll(); }
    }

    [Fact]
    public async Task AcknowledgingAnOlderVersionKeepsTheNewerChange()
    {
        using var temp = new TempFolder();
        try
        {
            FolderWatch.Ensure(temp.Path);
            File.WriteAllText(temp.File("a.md"), "one");
            await Until(() => FolderWatch.Version(temp.Path, "a.md") > 0);
            var older = FolderWatch.Version(temp.Path, "a.md");
            File.WriteAllText(temp.File("a.md"), "two");
            await Until(() => FolderWatch.Version(temp.Path, "a.md") > older);
            var newer = FolderWatch.Version(temp.Path, "a.md");

            // Acknowledging an older version leaves the newer one in place; only acknowledging the
            // current version clears it to 0.
            FolderWatch.Acknowledge(temp.Path, "a.md", older);
            Assert.Equal(newer, FolderWatch.Version(temp.Path, "a.md"));
            FolderWatch.Acknowledge(temp.Path, "a.md", newer);
            Assert.Equal(0, FolderWatch.Version(temp.Path, "a.md"));
        }
        finally { FolderWatch.DisposeAll(); }
    }

    [Fact]
    public async Task ScanClearsDirtyOnlyWhenNoChangeCameAfterItsEpoch()
    {
        using var temp = new TempFolder();
        try
        {
            FolderWatch.Ensure(temp.Path);
            // A freshly watched root starts out dirty.
            Assert.True(FolderWatch.Dirty(temp.Path));
            var epoch = FolderWatch.Epoch(temp.Path);
            File.WriteAllText(temp.File("during-scan.md"), "changed");
            await Until(() => FolderWatch.Epoch(temp.Path) > epoch);

            // Scanned with the epoch from before the write leaves the folder dirty, since the
            // write raised the epoch; passing the current epoch clears it.
            FolderWatch.Scanned(temp.Path, epoch);
            Assert.True(FolderWatch.Dirty(temp.Path));
            FolderWatch.Scanned(temp.Path, FolderWatch.Epoch(temp.Path));
            Assert.False(FolderWatch.Dirty(temp.Path));
        }
        finally { FolderWatch.DisposeAll(); }
    }

    [Fact]
    public async Task RetainDropsTheWatchersOfUnlistedRoots()
    {
        using var temp = new TempFolder();
        var kept = Directory.CreateDirectory(temp.File("kept")).FullName;
        var dropped = Directory.CreateDirectory(temp.File("dropped")).FullName;
        try
        {
            FolderWatch.Ensure(kept);
            FolderWatch.Ensure(dropped);
            // Retain with only kept closes the watcher on dropped, so the write there records no
            // version and does not make that root dirty.
            FolderWatch.Retain([kept]);
            File.WriteAllText(Path.Combine(kept, "a.md"), "seen");
            File.WriteAllText(Path.Combine(dropped, "b.md"), "not seen");
            await Until(() => FolderWatch.Version(kept, "a.md") > 0);
            Assert.Equal(0, FolderWatch.Version(dropped, "b.md"));
            Assert.False(FolderWatch.Dirty(dropped));
        }
        finally { FolderWatch.DisposeAll(); }
    }
}
