/*
 * Turns a launch link into a navigation hint, "open" or a project GUID, and passes it between
 * launches through a one-shot file in the vault folder that Save writes and Consume reads and
 * deletes.
 */
namespace LordeRix;

public static class LaunchHint
{
    // Accepts the bare connect link ("open") or a project GUID in "D" format.
    public static string Parse(string value)
    {
        Uri? url = null;
        var parsed = value.Length <= 200 && Uri.TryCreate(value, UriKind.Absolute, out url) &&
            url.Scheme == "belvinix-folder" && url.Host == "connect" && url.UserInfo == "" &&
            (url.AbsolutePath == "" || url.AbsolutePath == "/") && url.Fragment == "" && url.Port == -1;
        // A valid link with no query means "open"; an invalid link yields "".
        if (!parsed || url!.Query == "") return parsed ? "open" : "";
        var pair = url.Query.TrimStart('?').Split('=');
        // Only "?project=<GUID>" is accepted, and the GUID is returned in lowercase D format.
        return pair.Length == 2 && pair[0] == "project" && Guid.TryParseExact(pair[1], "D", out var id) ? id.ToString() : "";
    }
    private static string PathFor(Vault vault) { return Path.Combine(vault.DirectoryPath, "navigation-hint.txt"); }
    public static void Save(Vault vault, string hint) {
        if (hint != "open" && !Guid.TryParseExact(hint, "D", out _))
            return;
        Directory.CreateDirectory(vault.DirectoryPath);
        File.WriteAllText(PathFor(vault), hint);
    }
    public static string Consume(Vault vault) {
        var path = PathFor(vault);
        if (!File.Exists(path))
            return "";
        try {
            var value = File.ReadAllText(path);
            File.Delete(path);
            // The content is checked again on read, so an unexpected file yields "".
            return value == "open" || Guid.TryParseExact(value, "D", out _) ? value : "";
        } catch (IOException) { return ""; }
    }
}
