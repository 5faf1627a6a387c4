/*
 * Checks persistence: state saved by one Vault and an entry saved later are both seen by a fresh
 * Vault on the same folder, and the token never appears as plain bytes; an oversized ledger change
 * is refused without disturbing earlier items; and a launch hint survives for exactly one Consume.
 */
using System.Text;

namespace LordeRix.Tests;

public class VaultAndLaunchTests
{
    [Fact]
    public void VaultKeepsSavedStateAndJournalAcrossANewVault()
    {
        using var temp = new TempFolder();
        var folder = new FolderState { Root = temp.File("root"), Binding = "binding" };
        var state = new State { Token = "synthetic-token-kept-secret", Device = "device", Folders = [folder] };
        new Vault(temp.File("vault")).Save(state);
        var entry = new FileState { Path = "notes.md", Record = "record-after-save" };
        folder.Files.Add(entry);
        // The entry is added only after Save, so the load below must combine the full save with
        // this later entry save.
        new Vault(temp.File("vault")).SaveEntry(state, folder, entry);

        var loaded = new Vault(temp.File("vault")).Load();
        Assert.Equal(state.Token, loaded.Token);
        Assert.Equal("record-after-save", loaded.Folders.Single().Files.Single().Record);
        // Every file in the vault folder is read as UTF-8 and searched for the raw token string.
        foreach (var file in Directory.GetFiles(temp.File("vault")))
            Assert.DoesNotContain(state.Token, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
    }

    [Fact]
    public void ALedgerChangeTooLongToReplayIsNotWritten()
    {
        using var temp = new TempFolder();
        var vault = new Vault(temp.File("vault"));
        var kept = new PreservationCopy("binding", "source", "notes.md", "request", 1, "record", new string('a', 64), Guid.NewGuid().ToString("N") + ".bin", 3);
        new PreservationLedger(vault).Add(kept);

        // 32 segments of 120 Hangul syllables, three UTF-8 bytes each, make a path of about 11.5
        // KB.
        var deep = string.Join('/', Enumerable.Repeat(new string('논', 120), 32));
        Assert.Throws<InvalidDataException>(() => new PreservationLedger(vault).Add(kept with { RelativePath = deep, Snapshot = Guid.NewGuid().ToString("N") + ".bin" }));
        // A fresh ledger still holds only the first copy, so the refused Add left nothing behind.
        Assert.Equal([kept], new PreservationLedger(vault).Items);
    }

    [Fact]
    public void LaunchLinkPassesToTheNextStartOnce()
    {
        using var temp = new TempFolder();
        var vault = new Vault(temp.Path);
        // The first non-empty Parse result wins; --background yields empty and is skipped.
        var hint = new[] { "--background", "belvinix-folder://connect?project=AAAAAAAA-1111-1111-1111-111111111111" }
            .Select(LaunchHint.Parse).FirstOrDefault(v => v != "") ?? "";
        LaunchHint.Save(vault, hint);
        // The project id comes back lower-cased, and Consume clears it, so the second call returns
        // empty.
        Assert.Equal("aaaaaaaa-1111-1111-1111-111111111111", LaunchHint.Consume(vault));
        Assert.Equal("", LaunchHint.Consume(vault));
        // The right scheme without a project gives open, while another scheme gives empty.
        Assert.Equal("open", LaunchHint.Parse("belvinix-folder://connect"));
        Assert.Equal("", LaunchHint.Parse("other-app://connect?project=aaaaaaaa-1111-1111-1111-111111111111"));
    }
}
