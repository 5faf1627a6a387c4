/*
 * Calls UpdateInstaller.Apply, InstallerSource.Cache and StatusReport.Create with files in a
 * temporary folder; the two refusal tests expect 2 for each bad input, and the last test reads the
 * status report back as JSON.
 */
namespace LordeRix.Tests;

public class CommandLineTests
{
    [Fact]
    public void ApplyUpdateRefusesAPackageOutsideTheCacheOrUnsigned()
    {
        using var temp = new TempFolder();
        // Vault with a null path gives the default vault folder, and the updates cache sits below
        // it; cached places a package in a random subfolder of that cache.
        var updates = Path.Combine(new Vault(null).DirectoryPath, "updates");
        var outside = temp.File("GalmeLix-0.8.0.msi");
        var cached = Path.Combine(updates, "package-" + Guid.NewGuid().ToString("N"), "GalmeLix-0.8.0.msi");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllText(outside, "not signed");
        File.WriteAllText(cached, "not signed");

        // The first package lies outside the cache; the second lies inside it but holds only text,
        // so it must fail as unsigned.
        Assert.Equal(2, UpdateInstaller.Apply(outside, Environment.ProcessId));
        Assert.Equal(2, UpdateInstaller.Apply(cached, Environment.ProcessId));
        // Nothing ran: an attempted install always leaves a receipt.
        Assert.False(File.Exists(Path.Combine(updates, "last-install.json")));
    }

    [Fact]
    public void CacheInstallerSourceRefusesAMissingFileOrANonInstaller()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("notes.msi"), "not an installer");
        Assert.Equal(2, InstallerSource.Cache(temp.File("missing.msi")));
        Assert.Equal(2, InstallerSource.Cache(temp.File("notes.msi")));
    }

    [Fact]
    public void HeartbeatLeavesOutUnboundFoldersAndReportsMissingOnes()
    {
        using var temp = new TempFolder();
        var report = System.Text.Json.JsonSerializer.SerializeToElement(StatusReport.Create(false, [
            new FolderState { Root = temp.Path, Binding = "present" },
            new FolderState { Root = temp.File("gone"), Binding = "missing" },
            new FolderState { Root = temp.Path, Binding = "" }]));
        // The folder with an empty Binding is left out, and the one whose Root does not exist is
        // still listed, with available false.
        Assert.Equal(["present:True", "missing:False"], report.GetProperty("folders").EnumerateArray()
            .Select(f => f.GetProperty("id").GetString() + ":" + f.GetProperty("available").GetBoolean()));
        Assert.Equal("0.7.0", report.GetProperty("version").GetString());
    }
}
