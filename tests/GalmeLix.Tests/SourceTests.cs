/*
 * Checks the source scanner: which files Source.Inspect lists and counts, which relative paths
 * Source.Allowed refuses, which roots Source.ValidateRoot rejects, and that Source.Identity
 * depends on content rather than name. Each test builds its tree under a TempFolder, and Write
 * creates any parent folders before writing a file.
 */
namespace LordeRix.Tests;

public class SourceTests
{
    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void InspectSourceCountsWhatMayBeSent()
    {
        using var temp = new TempFolder();
        var root = temp.File("project");
        Write(Path.Combine(root, "a.txt"), "abc");
        Write(Path.Combine(root, "results.csv"), "1,2,3");
        Write(Path.Combine(root, "sub", "c.ipynb"), "{}{}{}!");
        Write(Path.Combine(root, ".env"), "secret");
        Write(Path.Combine(root, "id.pem"), "key");
        Write(Path.Combine(root, "node_modules", "x.js"), "dependency");

        // As Program's --inspect-source runs it.
        var scan = Source.Inspect(new FolderState { Root = Source.ValidateRoot(root + Path.DirectorySeparatorChar), Subfolders = true }, default);
        // a.txt (3 bytes), results.csv (5) and sub/c.ipynb (7) give 3 files and 15 bytes; .env,
        // id.pem and node_modules/x.js are all left out, but only two of them count as excluded.
        Assert.Equal((true, 3L, 15L, 0L, 2L), (scan.Complete, scan.TotalFiles, scan.TotalBytes, scan.OnlineFiles, scan.ExcludedFiles));
        // Relative paths use forward slashes on every platform, and Order makes the check
        // independent of walk order.
        Assert.Equal(["a.txt", "results.csv", "sub/c.ipynb"], scan.Files.Select(f => f.Relative).Order());
        // A root that does not exist throws instead of producing an empty scan.
        Assert.Throws<DirectoryNotFoundException>(() => Source.ValidateRoot(temp.File("missing")));
    }

    [Fact]
    public void AllowedRefusesHiddenSecretExecutableAndDependencyPaths()
    {
        // Refused are backslashes, empty, doubled or dot segments, hidden folders, dependency and
        // cache folders, key and certificate files matched without regard to case, executables and
        // scripts, and a path of 33 segments.
        foreach (var refused in new[] { "a\\b.md", "", "a//b.md", "./a.md", "../a.md", ".git/config", "data/.cache/x.md",
            "node_modules/x/y.js", "src/__pycache__/m.pyc", "id.PEM", "cert.pfx", "tool.exe", "setup.msi", "run.ps1", "go.bat",
            string.Join("/", Enumerable.Repeat("deep", 32)) + "/file.md" })
            Assert.False(Source.Allowed(refused), refused);
        // Non-ASCII names, files without an extension and model formats pass; 31 folders plus the
        // file, 32 segments, is accepted where 33 was not.
        foreach (var passed in new[] { "실험/notes.md", "data/x.parquet", "model.safetensors", "weights.pt", "README",
            string.Join("/", Enumerable.Repeat("deep", 31)) + "/file.md" })
            Assert.True(Source.Allowed(passed), passed);
    }

    [Fact]
    public void ValidateRootRefusesHomeFileSystemRootAndLinks()
    {
        using var temp = new TempFolder();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The user profile, the volume root of the temp folder and a UNC share all fail with the
        // message unsafe_root.
        foreach (var unsafeRoot in new[] { home, Path.GetPathRoot(temp.Path)!, @"\\server\share" })
            Assert.Equal("unsafe_root", Assert.Throws<IOException>(() => Source.ValidateRoot(unsafeRoot)).Message);
        var real = Directory.CreateDirectory(temp.File("real")).FullName;
        Directory.CreateSymbolicLink(temp.File("link"), real);
        // A directory link is refused as linked_root even though its target is itself an accepted
        // root.
        Assert.Equal("linked_root", Assert.Throws<IOException>(() => Source.ValidateRoot(temp.File("link"))).Message);
        // The trailing separator is dropped, so the result equals FullName.
        Assert.Equal(real, Source.ValidateRoot(real + Path.DirectorySeparatorChar));
    }

    [Fact]
    public void WalkStaysAtTopLevelWithoutSubfoldersAndNeverFollowsLinks()
    {
        using var temp = new TempFolder();
        var root = temp.File("root");
        Write(Path.Combine(root, "top.md"), "top");
        Write(Path.Combine(root, "sub", "inner.md"), "inner");
        Write(temp.File("outside/secret.md"), "outside");
        // One directory link and one file link inside root both point outside it.
        Directory.CreateSymbolicLink(Path.Combine(root, "linked"), temp.File("outside"));
        File.CreateSymbolicLink(Path.Combine(root, "linked.md"), temp.File("outside/secret.md"));

        Assert.Equal(["top.md"], Source.Inspect(new FolderState { Root = root, Subfolders = false }).Files.Select(f => f.Relative));
        var all = Source.Inspect(new FolderState { Root = root, Subfolders = true });
        Assert.Equal(["sub/inner.md", "top.md"], all.Files.Select(f => f.Relative).Order());
        // Neither link is listed, and exactly one of them is counted as excluded.
        Assert.Equal(1, all.ExcludedFiles);
    }

    [Fact]
    public void RenamedFileKeepsItsIdentity()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("before.md"), "same file");
        File.WriteAllText(temp.File("other.md"), "another file");
        // Identity reads only an open stream, so it never sees the file's name.
        string Identity(string name) { using var stream = File.OpenRead(temp.File(name)); return Source.Identity(stream); }
        var before = Identity("before.md");
        File.Move(temp.File("before.md"), temp.File("after.md"));
        // A blank identity would let the equality check below pass without meaning anything.
        Assert.NotEqual("", before);
        Assert.Equal(before, Identity("after.md"));
        // Different content must give a different identity.
        Assert.NotEqual(before, Identity("other.md"));
    }
}
