/*
 * Keeps the connector's saved state: signed-in accounts, one connection profile per device grant,
 * and the app-wide settings. The flat Token, Device, Project, ProjectId, Expires and Folders
 * fields mirror whichever profile is active. StoreCurrent copies those fields into a profile and
 * LoadProfile copies a profile back into them, so every switch saves first and loads after.
 * Incoming grants arrive as JSON claims: AcceptAccount and AcceptSignin check every row against
 * existing profiles before handing each one to AcceptConnection. AcceptConnection builds the new
 * profile, carries folder settings over and makes it active. LoadProfiles validates the saved data
 * at startup and restores the active profile.
 */
using System.IO;
using System.Text.Json;

namespace LordeRix;

public sealed class AccountConnection
{
    public string Id { get; set; } = "";
    public string Session { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Token { get; set; } = "";
    public string Expires { get; set; } = "";
    public bool SignedOut { get; set; }
    public bool RevokePending { get; set; }
    public bool NeedsReconnect { get; set; }
}

public sealed class State
{
    public List<AccountConnection> Accounts { get; set; } = [];

    public void AcceptAccount(JsonElement claim, string? expected = null)
    {
        var account = claim.GetProperty("account");
        var next = new AccountConnection
        {
            Id = Get(account, "id"), Name = Get(account, "name"), Email = Get(account, "email"),
            Session = Get(claim, "session"), Token = Get(claim, "token"), Expires = Get(claim, "expires_at")
        };
        // Rejects the claim unless it has a non-empty id, matches a non-empty expected id, has a
        // GUID session, a 64-character token of letters, digits, '_' or '-', and a parseable
        // expiry.
        if (next.Id == "" || expected is not null and not "" && next.Id != expected
            || !Guid.TryParse(next.Session, out _)
            || !System.Text.RegularExpressions.Regex.IsMatch(next.Token, "^[A-Za-z0-9_-]{64}$")
            || !DateTimeOffset.TryParse(next.Expires, out _))
            throw new InvalidDataException("context_mismatch");
        var rows = claim.GetProperty("connections").EnumerateArray().ToArray();
        // At most 50 rows, each with a different device; a missing "device" key throws inside Get.
        if (rows.Length > 50 || rows.Select(r => Get(r, "device")).Distinct().Count() != rows.Length)
            throw new InvalidDataException("context_mismatch");
        foreach (var row in rows)
        {
            // Every row must name a device that already has a profile for the same project id.
            var profile = Profiles.FirstOrDefault(p => p.Device == Get(row, "device"))
                ?? throw new InvalidDataException("context_mismatch");
            if (Get(row, "project") != profile.ProjectId) throw new InvalidDataException("context_mismatch");
            // The parsed context is not kept; all rows pass through this check, and the one
            // AcceptConnection makes against the account already tied to the profile, before any
            // AcceptConnection call changes the profiles.
            WorkspaceContext.Parse(row.GetProperty("context"), profile, next.Id);
            WorkspaceContext.Parse(row.GetProperty("context"), profile, profile.Context?.AccountId);
        }
        // Each call makes its row's profile active, so the last row ends up loaded.
        foreach (var row in rows) AcceptConnection(row);
        // Replaces any earlier entry for the same account id, which keeps account ids unique as
        // LoadProfiles requires.
        Accounts.RemoveAll(a => a.Id == next.Id);
        Accounts.Add(next);
    }
    public int SchemaVersion { get; set; } = 1;
    public string ActiveProfile { get; set; } = "";
    public List<ProjectProfile> Profiles { get; set; } = [];

    public string Token { get; set; } = "";
    public string Device { get; set; } = "";
    public string Project { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Expires { get; set; } = "";
    public string Language { get; set; } = "ko";
    public bool Startup { get; set; } = true;
    public bool AutomaticUpdates { get; set; } = true;
    public string UpdateVersion { get; set; } = "";
    public string UpdateState { get; set; } = "waiting";
    public Dictionary<string, int> PreservationCursors { get; set; } = [];
    public bool Paused { get; set; }
    public bool GroupByGrant { get; set; }
    public bool PausedBeforeSignOut { get; set; }
    public List<FolderState> Folders { get; set; } = [];

    public void StoreCurrent()
    {
        // Nothing to save when neither a token nor a device is loaded.
        if (Token == "" && Device == "") return;
        // The profile key falls back from Device to ActiveProfile to "legacy"; with Device "d1"
        // the key is "d1", and with both empty it is "legacy".
        var key = Device != "" ? Device : ActiveProfile != "" ? ActiveProfile : "legacy";
        var profile = Profiles.FirstOrDefault(p => p.Id == key);
        if (profile is null)
        {
            profile = new ProjectProfile { Id = key };
            Profiles.Add(profile);
        }
        profile.Token = Token; profile.Device = Device; profile.Project = Project;
        // The profile gets the same Folders list object, so later folder edits show in both
        // places.
        profile.ProjectId = ProjectId; profile.Expires = Expires; profile.Folders = Folders;
        ActiveProfile = key;
    }

    private void LoadProfile(ProjectProfile p)
    {
        Token = p.Token; Device = p.Device; Project = p.Project;
        ProjectId = p.ProjectId; Expires = p.Expires; Folders = p.Folders;
        ActiveProfile = p.Id;
    }

    public void LoadProfiles()
    {
        // Schema versions above 3, empty or duplicate profile ids, and accounts with an empty id,
        // an empty session or a duplicate id all make the saved settings unusable.
        if (SchemaVersion > 3 || Profiles.Any(p => p.Id == "")
            || Profiles.Select(p => p.Id).Distinct().Count() != Profiles.Count
            || Accounts.Any(a => a.Id == "" || a.Session == "")
            || Accounts.Select(a => a.Id).Distinct().Count() != Accounts.Count)
            throw new InvalidDataException("settings_version");
        foreach (var p in Profiles.Where(p => p.LastStatus == "connector_update_required"))
        {
            // 새 launcher가 각각 완료 검증하므로 이 값으로 영구히 잠그지 않는다.
            p.Failures = 0; p.NextAttempt = DateTime.MinValue; p.LastStatus = "ready";
        }
        // With no profiles saved, the flat fields are turned into the first profile, if a token or
        // device is set.
        if (Profiles.Count == 0) { StoreCurrent(); return; }
        // Prefers the profile named by ActiveProfile, then the one whose device matches.
        var selected = Profiles.FirstOrDefault(p => p.Id == ActiveProfile)
            ?? Profiles.FirstOrDefault(p => p.Device == Device)
            ?? throw new InvalidDataException("settings_version");
        LoadProfile(selected);
    }

    public void SelectProfile(string id)
    {
        // Saves the current fields first so that unsaved folder changes survive the switch; an
        // unknown id then throws from First.
        StoreCurrent();
        LoadProfile(Profiles.First(p => p.Id == id));
    }

    public void RemoveCurrent()
    {
        var key = ActiveProfile;
        Profiles.RemoveAll(p => p.Id == key);
        Token = Device = Project = ProjectId = Expires = "";
        Folders = [];
        ActiveProfile = "";
        // Falls back to the first remaining profile, or leaves everything empty.
        if (Profiles.Count > 0) LoadProfile(Profiles[0]);
    }

    public void AcceptConnection(JsonElement claim)
    {
        // Saves the active fields before the profile list is changed.
        StoreCurrent();
        var purpose = claim.TryGetProperty("purpose", out var p) ? p.GetString() : "connect";
        var device = claim.GetProperty("device").GetString() ?? throw new InvalidDataException();
        var old = Profiles.FirstOrDefault(x => x.Device == device);
        // Renew and sign-in grants keep the existing folder list of the same device; a plain
        // connect starts with a new empty list.
        var inherited = purpose is "renew" or "signin" && old is not null ? old.Folders : [];
        // A replace takes over the folders of the previous device and drops that device's profile.
        if (purpose == "replace" && claim.TryGetProperty("previous_device", out var oldDevice)
            && Profiles.FirstOrDefault(p => p.Device == oldDevice.GetString()) is { } replaced)
        {
            inherited = replaced.Folders;
            Profiles.Remove(replaced);
        }
        // Server bindings are used only when no folders were inherited; they carry no local root,
        // so Root stays empty.
        if (inherited.Count == 0 && claim.TryGetProperty("bindings", out var bindings))
            foreach (var b in bindings.EnumerateArray())
            {
                var policy = b.GetProperty("policy");
                inherited.Add(new FolderState
                {
                    Root = "", RootKey = b.GetProperty("root_key").GetString() ?? "",
                    Binding = b.GetProperty("id").GetString() ?? "",
                    Label = b.GetProperty("label").GetString() ?? "",
                    Revision = b.GetProperty("revision").GetInt32(),
                    Sequence = b.GetProperty("sequence").GetInt64(),
                    Removed = b.GetProperty("removed").GetBoolean(),
                    Subfolders = policy.GetProperty("subfolders").GetBoolean(),
                    CloudDownload = policy.GetProperty("cloud_download").GetBoolean(),
                    MeteredPause = policy.GetProperty("metered_pause").GetBoolean()
                });
            }
        // Replaced folders need a new manifest, start paused and lose cloud download until consent
        // is given again.
        if (purpose == "replace")
            foreach (var f in inherited)
            {
                f.ManifestRequired = true;
                f.CloudDownload = false; // 비용 동의는 새 권한 slot에서 다시 받는다.
                f.LocalPaused = true;
            }
        var profile = new ProjectProfile
        {
            Id = device, Device = device,
            Token = claim.GetProperty("token").GetString() ?? "",
            Project = claim.GetProperty("project_title").GetString() ?? "",
            ProjectId = claim.GetProperty("project").GetString() ?? "",
            Expires = claim.GetProperty("expires_at").GetString() ?? "",
            Folders = inherited
        };
        if (claim.TryGetProperty("context", out var context))
            profile.Context = WorkspaceContext.Parse(context, profile, old?.Context?.AccountId);
        // The profile id equals the device, so removing the old one and adding the new one keeps
        // one profile per device.
        if (old is not null) Profiles.Remove(old);
        Profiles.Add(profile);
        LoadProfile(profile);
    }

    public void AcceptSignin(JsonElement claim)
    {
        var rows = claim.GetProperty("connections").EnumerateArray().ToArray();
        // Unlike AcceptAccount, a sign-in needs at least one row.
        if (rows.Length == 0 || rows.Length > 50
            || rows.Select(r => r.GetProperty("device").GetString()).Distinct().Count() != rows.Length)
            throw new InvalidDataException("context_mismatch");
        foreach (var row in rows)
        {
            var profile = Profiles.FirstOrDefault(p => p.Device == row.GetProperty("device").GetString());
            // Each row must match an existing profile's project and be marked as a sign-in.
            if (profile is null || profile.ProjectId != row.GetProperty("project").GetString()
                || row.GetProperty("purpose").GetString() != "signin")
                throw new InvalidDataException("context_mismatch");
            // Checks each context against the account already tied to the profile before any row
            // is accepted.
            WorkspaceContext.Parse(row.GetProperty("context"), profile, profile.Context?.AccountId);
        }
        foreach (var row in rows) AcceptConnection(row);
    }

    /// <summary>
    /// A JSON null gives ""; a missing key throws from GetProperty.
    /// </summary>
    internal static string Get(JsonElement row, string key) => row.GetProperty(key).GetString() ?? "";
}
