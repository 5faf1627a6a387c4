/*
 * Applies what the service says about a binding. Apply takes over the shared-source and collector
 * fields that an answer carries, each only when present. Import reads the service's manifest of
 * files already received, page by page, into the folder's file entries, so that a PC taking over
 * or rejoining a folder uploads neither unchanged files again nor changed ones under a new id.
 */
using System.Text.Json;

namespace LordeRix;

public static class FolderProtocol
{
    public static void Apply(FolderState folder, JsonElement binding)
    {
        if (binding.TryGetProperty("source", out var source)) folder.SourceId = source.GetString() ?? "";
        if (binding.TryGetProperty("collector_revision", out var revision)) folder.CollectorRevision = revision.GetInt32();
        if (binding.TryGetProperty("collector_epoch", out var epoch)) folder.CollectorEpoch = epoch.GetInt32();
        if (binding.TryGetProperty("collector_active", out var active)) folder.CollectorActive = active.GetBoolean();
        if (binding.TryGetProperty("collector", out var collector)) folder.CollectorName = collector.GetString() ?? "";
        // Only a finished Import clears a required manifest.
        if (binding.TryGetProperty("manifest_required", out var manifest)) folder.ManifestRequired |= manifest.GetBoolean();
    }

    /// <summary>
    /// Each manifest file updates the entry with its id, else the entry with its path, else a new
    /// entry; the folder's sequence becomes at least the largest file sequence.
    /// </summary>
    public static async Task Import(Api api, FolderState folder, CancellationToken ct)
    {
        for (int? offset = 0; offset is not null;)
        {
            var page = await api.Call("manifest", new { binding = folder.Binding, offset }, ct);
            foreach (var file in page.GetProperty("files").EnumerateArray())
            {
                var id = file.GetProperty("id").GetString()!;
                var path = file.GetProperty("path").GetString()!;
                var entry = folder.Files.FirstOrDefault(f => f.Id == id) ?? folder.Files.FirstOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                if (entry is null) folder.Files.Add(entry = new FileState());
                entry.Id = id;
                entry.Path = path;
                entry.Hash = file.GetProperty("sha256").GetString()!;
                entry.Record = file.GetProperty("record").GetString()!;
                folder.Sequence = Math.Max(folder.Sequence, file.GetProperty("sequence").GetInt64());
            }
            offset = page.TryGetProperty("next_offset", out var next) && next.ValueKind == JsonValueKind.Number ? next.GetInt32() : null;
        }
        folder.ManifestRequired = false;
    }
}
