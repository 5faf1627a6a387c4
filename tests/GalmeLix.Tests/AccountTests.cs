/*
 * Checks how State takes in connection and account claims. Claim builds each claim as a JSON
 * element with a fixed project and a token derived from the device name. Each test feeds one or
 * more claims to AcceptConnection or AcceptAccount and then inspects Folders, Profiles, Accounts,
 * the active profile and the token. The refusal cases expect InvalidDataException and also check
 * that nothing State already held was changed.
 */
using System.Text.Json;

namespace LordeRix.Tests;

public class AccountTests
{
    /// <summary>
    /// The properties of extra are written over the base claim, so an extra field with the same
    /// name, such as token, replaces the default, while new names such as bindings or context are
    /// added; expires_at is ninety days ahead in round-trip format.
    /// </summary>
    static JsonElement Claim(string purpose, string device, object? extra = null)
    {
        var claim = new Dictionary<string, object?>
        {
            ["purpose"] = purpose, ["device"] = device, ["token"] = "token-" + device, ["project"] = "project-id",
            ["project_title"] = "Project", ["expires_at"] = DateTimeOffset.UtcNow.AddDays(90).ToString("O")
        };
        // Serializing an empty anonymous object gives an object with no properties, so a null
        // extra leaves the base claim as it is.
        foreach (var property in JsonSerializer.SerializeToElement(extra ?? new { }).EnumerateObject()) claim[property.Name] = property.Value;
        return JsonSerializer.SerializeToElement(claim);
    }

    [Fact]
    public void ConnectWithServerBindingsMakesFolderlessFolders()
    {
        var state = new State();
        state.AcceptConnection(Claim("connect", "device-1", new
        {
            bindings = new[] { new { id = "binding-1", root_key = "root-key", label = "Papers", revision = 3, sequence = 40, removed = false,
                policy = new { subfolders = false, cloud_download = true, metered_pause = false } } }
        }));
        var folder = Assert.Single(state.Folders);
        // A binding that comes with the claim is expected to become a folder with an empty Root,
        // while the id, root key, label, revision, sequence and the three policy flags are taken
        // as sent.
        Assert.Equal(("", "binding-1", "root-key", "Papers", 3, 40L, false, true, false), (folder.Root, folder.Binding, folder.RootKey, folder.Label, folder.Revision, folder.Sequence, folder.Subfolders, folder.CloudDownload, folder.MeteredPause));
        Assert.Equal(("device-1", "token-device-1"), (state.ActiveProfile, state.Token));
    }

    [Fact]
    public void ReplaceTakesThePreviousDevicesFoldersPausedAndDropsItsProfile()
    {
        var state = new State();
        state.AcceptConnection(Claim("connect", "old-device"));
        state.Folders.Add(new FolderState { Root = "/research/papers", Binding = "binding", CloudDownload = true, Files = [new FileState { Record = "record" }] });
        // The replace claim names old-device as previous_device; the folder that old-device held
        // must carry over paused locally, with cloud download off, with a manifest required and
        // with its file record kept, while only the new device's profile remains.
        state.AcceptConnection(Claim("replace", "new-device", new { previous_device = "old-device" }));

        var profile = Assert.Single(state.Profiles);
        Assert.Equal("new-device", profile.Id);
        var folder = Assert.Single(state.Folders);
        Assert.Equal(("binding", true, false, true, "record"), (folder.Binding, folder.LocalPaused, folder.CloudDownload, folder.ManifestRequired, folder.Files.Single().Record));
    }

    static object Context(string device, string account) => new
    {
        device, account = new { id = account, name = "Researcher", email = "r@example.org" },
        project = new { id = "project-id", name = "Project", url = "/workspace/scope/project/project-id/" },
        grant = new { id = "grant", name = "Grant" }, verified_at = DateTimeOffset.UtcNow.ToString("O"),
        bindings = Array.Empty<object>(), recent = Array.Empty<object>()
    };

    [Fact]
    public void ContextForAnotherDeviceIsRefused()
    {
        var state = new State();
        // The context is for another-device while the claim is for device-1, so the claim must be
        // refused before any profile is stored.
        Assert.Throws<InvalidDataException>(() => state.AcceptConnection(Claim("connect", "device-1", new { context = Context("another-device", "account") })));
        Assert.Empty(state.Profiles);
    }

    [Fact]
    public void AccountClaimOverAProfileTiedToAnotherAccountChangesNothing()
    {
        var state = new State();
        state.AcceptConnection(Claim("connect", "device-1", new { context = Context("device-1", "account-a") }));
        state.AcceptConnection(Claim("connect", "device-2"));
        // device-1 is tied to account-a by its earlier context and device-2 to no account; this
        // account-b claim would renew both tokens, and the account-b context for device-1 is the
        // conflict.
        var claim = JsonSerializer.SerializeToElement(new
        {
            account = new { id = "account-b", name = "Other", email = "o@example.org" }, session = Guid.NewGuid().ToString(),
            token = new string('b', 64), expires_at = DateTimeOffset.UtcNow.AddDays(90).ToString("O"),
            connections = new[]
            {
                Claim("signin", "device-2", new { context = Context("device-2", "account-b"), token = "renewed" }),
                Claim("signin", "device-1", new { context = Context("device-1", "account-b"), token = "renewed" })
            }
        });

        Assert.Throws<InvalidDataException>(() => state.AcceptAccount(claim));
        // device-2 is listed first and has no account of its own, yet its token must also stay
        // unchanged, so a refusal leaves no partial update behind.
        Assert.Equal(["token-device-1", "token-device-2"], state.Profiles.Select(p => p.Token).Order());
        Assert.Empty(state.Accounts);
    }
}
