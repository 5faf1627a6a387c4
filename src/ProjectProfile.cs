/*
 * Holds one project's connection settings and retry state as a mutable property bag with no
 * behavior of its own; strings default to empty, LastStatus to "ready" and Folders to an empty
 * list.
 */
namespace LordeRix;

public sealed class ProjectProfile
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string Device { get; set; } = "";
    public string Project { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public bool NeedsReconnect { get; set; }
    public int Failures { get; set; }
    public DateTime? LastAttempt { get; set; }
    public DateTime? LastSuccess { get; set; }
    public DateTime NextAttempt { get; set; }
    public string LastStatus { get; set; } = "ready";
    public string Expires { get; set; } = "";
    public WorkspaceContext? Context { get; set; }
    public bool SignedOut { get; set; }
    public bool RevokePending { get; set; }
    public List<FolderState> Folders { get; set; } = new();
}
