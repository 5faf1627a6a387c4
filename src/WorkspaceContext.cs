/*
 * Turns the server's workspace-context JSON into a WorkspaceContext. The context is refused unless
 * it belongs to the local device, the linked project and, when one is given, the expected account.
 * Only the first 200 bindings and the first 10 recent receipts are kept.
 */
using System.Text.Json;

namespace LordeRix;
public sealed class ReceiptSummary { public string Id { get; set; } = ""; public int Received { get; set; } public int Preserved { get; set; } public int Extracted { get; set; } }
public sealed class RecentReceipt { public string Binding { get; set; } = ""; public string Path { get; set; } = ""; public string Extraction { get; set; } = ""; public DateTimeOffset Received { get; set; } public bool Preserved { get; set; } }
public sealed class WorkspaceContext {
    public string AccountId { get; set; } = ""; public string Name { get; set; } = ""; public string Email { get; set; } = ""; public string GrantId { get; set; } = ""; public string Grant { get; set; } = ""; public string ProjectUrl { get; set; } = "";
    public DateTimeOffset Verified { get; set; }
    public List<ReceiptSummary> Bindings { get; set; } = [];
    public List<RecentReceipt> Recent { get; set; } = [];
    public static WorkspaceContext Parse(JsonElement value, ProjectProfile profile, string? accountId = null) {
        // A missing key throws from GetProperty, while a JSON null reads as an empty string.
        static string S(JsonElement row, string key) => row.GetProperty(key).GetString() ?? "";
        var account = value.GetProperty("account"); var project = value.GetProperty("project"); var grant = value.GetProperty("grant");
        // A device or project mismatch, an empty account id, or an account other than accountId
        // throws context_mismatch; a null or empty accountId skips only the account comparison.
        if (S(value, "device") != profile.Device || S(project, "id") != profile.ProjectId || S(account, "id") == "" || (!string.IsNullOrEmpty(accountId) && S(account, "id") != accountId)) throw new InvalidDataException("context_mismatch");
        // The project URL must equal exactly the relative path built from the profile's project
        // id, so a URL for any other project is refused.
        var url = S(project, "url"); if (url != "/workspace/scope/project/" + profile.ProjectId + "/") throw new InvalidDataException("context_mismatch");
        // verified_at goes through DateTimeOffset.Parse, so a malformed timestamp throws instead
        // of defaulting.
        var result = new WorkspaceContext { AccountId = S(account, "id"), Name = S(account, "name"), Email = S(account, "email"), GrantId = S(grant, "id"), Grant = S(grant, "name"), ProjectUrl = url, Verified = DateTimeOffset.Parse(S(value, "verified_at")) };
        // A row with a missing or non-numeric count throws and fails the whole parse, instead of
        // being skipped.
        var bindings = value.GetProperty("bindings"); foreach (var row in bindings.EnumerateArray().Take(200)) result.Bindings.Add(new ReceiptSummary { Id = S(row, "id"), Received = row.GetProperty("received").GetInt32(), Preserved = row.GetProperty("preserved").GetInt32(), Extracted = row.GetProperty("extracted").GetInt32() });
        // Receipt fields that are missing or of the wrong JSON type also throw, so a bad row
        // rejects the entire context.
        var recent = value.GetProperty("recent"); foreach (var row in recent.EnumerateArray().Take(10)) result.Recent.Add(new RecentReceipt { Binding = S(row, "binding"), Path = S(row, "path"), Received = DateTimeOffset.Parse(S(row, "received_at")), Preserved = row.GetProperty("preserved").GetBoolean(), Extraction = S(row, "extraction") });
        return result;
    }
}
