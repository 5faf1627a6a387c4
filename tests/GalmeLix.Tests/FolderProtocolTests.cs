/*
 * Checks FolderProtocol through a tick and directly. The first test runs one Engine tick against a
 * FakeService that answers heartbeat, manifest, begin and inventory, then checks the calls it
 * recorded and the files it produced. The second test applies two partial binding objects to one
 * FolderState and checks which fields change.
 */
using System.Text.Json;

namespace LordeRix.Tests;

public class FolderProtocolTests
{
    [Fact]
    public async Task TakenOverFolderKeepsItsHistory()
    {
        using var temp = new TempFolder();
        var root = Directory.CreateDirectory(temp.File("root")).FullName;
        File.WriteAllText(Path.Combine(root, "same.md"), "unchanged since the other PC");
        File.WriteAllText(Path.Combine(root, "changed.md"), "changed after the handover");
        // Only the hash listed for same.md is computed from the file itself; begin answers
        // complete at once, so no chunks are sent.
        var service = new FakeService((action, body) => action switch
        {
            "heartbeat" => new { bindings = new[] { new { id = "binding", revision = 1, sequence = 0, active = true, removed = false } } },
            // Two manifest pages: the second one ends the list with a null next_offset.
            "manifest" => body.GetProperty("offset").GetInt32() == 0
                ? new { files = new[] { new { id = "same-id", path = "same.md", sha256 = Source.Hash(File.ReadAllBytes(Path.Combine(root, "same.md"))), record = "same-record", sequence = 100 } }, next_offset = (int?)7 }
                : new { files = new[] { new { id = "changed-id", path = "changed.md", sha256 = new string('0', 64), record = "old-record", sequence = 150 } }, next_offset = (int?)null },
            "begin" => new { complete = true, record = "new-record" },
            "inventory" => new { ok = true },
            _ => throw new InvalidOperationException(action)
        });
        // With ManifestRequired set, the tick is expected to read both manifest pages, following
        // next_offset 7, and then to clear the flag.
        var folder = new FolderState { Root = root, Binding = "binding", MeteredPause = false, ManifestRequired = true };
        var state = new State { Token = "synthetic", Folders = [folder] };
        using var api = new Api(service, new Uri("http://127.0.0.1:1"));

        await new Engine(state, new Vault(temp.File("vault")), api).Tick(default);
        Assert.Equal([0, 7], service.Calls.Where(c => c.Action == "manifest").Select(c => c.Body.GetProperty("offset").GetInt32()));
        var begin = Assert.Single(service.Calls, c => c.Action == "begin").Body;
        Assert.Equal("changed-id", begin.GetProperty("source_id").GetString());
        // The upload must reuse the listed source id and carry a sequence above the 150 recorded
        // for the old record.
        Assert.True(begin.GetProperty("sequence").GetInt64() > 150);
        // same.md keeps its listed record without an upload, while changed.md takes the record
        // that begin returned.
        Assert.Equal(["changed-id:new-record", "same-id:same-record"], folder.Files.Select(f => f.Id + ":" + f.Record).Order());
        Assert.False(folder.ManifestRequired);
    }

    [Fact]
    public void ApplyTakesOnlyTheFieldsPresent()
    {
        var folder = new FolderState { SourceId = "kept", CollectorRevision = 4, CollectorEpoch = 2, CollectorActive = true, CollectorName = "PC-A", Revision = 9, Sequence = 30 };
        // Revision and Sequence are expected to stay at 9 and 30 although 12 and 50 are sent, and
        // SourceId, the collector fields and ManifestRequired keep their values because they are
        // absent.
        FolderProtocol.Apply(folder, JsonSerializer.SerializeToElement(new { id = "binding", revision = 12, sequence = 50, active = true }));
        Assert.Equal(("kept", 4, 2, true, "PC-A", false, 9, 30L), (folder.SourceId, folder.CollectorRevision, folder.CollectorEpoch, folder.CollectorActive, folder.CollectorName, folder.ManifestRequired, folder.Revision, folder.Sequence));

        // The source and collector fields and manifest_required are all taken here, while Revision
        // and Sequence still stay at 9 and 30.
        FolderProtocol.Apply(folder, JsonSerializer.SerializeToElement(new { source = "source", collector_revision = 5, collector_epoch = 3, collector_active = false, collector = "PC-B", manifest_required = true }));
        Assert.Equal(("source", 5, 3, false, "PC-B", true, 9, 30L), (folder.SourceId, folder.CollectorRevision, folder.CollectorEpoch, folder.CollectorActive, folder.CollectorName, folder.ManifestRequired, folder.Revision, folder.Sequence));
    }
}
