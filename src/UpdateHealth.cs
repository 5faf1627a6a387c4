/*
 * Keeps installer packages and small JSON receipts in an updates folder under the vault directory,
 * and runs the handshake that proves a newly installed version actually started. Ready reads a
 * Pending request from pending-health.json and, if the request targets the running version,
 * answers with an Ack in health.json; Healthy polls for that Ack. Register and Remember record a
 * verified package and its hash in last-good.json, and Previous returns that record only after
 * checking the path, hash and signature again.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace LordeRix;
public static class UpdateHealth {
    public sealed record Cache(string Package, string Version, string Sha256);
    public sealed record Pending(string Nonce, string Target);
    public sealed record Ack(string Nonce, string Version, int Process);
    private static string DirectoryPath => Path.Combine(new Vault(null).DirectoryPath, "updates");
    /// <summary>
    /// Each package goes into its own new package-guid folder, so a file with the same name is
    /// never overwritten; names with directory parts, blank names and names without an .msi
    /// extension throw.
    /// </summary>
    internal static string NewPackagePath(string directory, string name) {
        if (name != Path.GetFileName(name) || name.Contains('\\') || string.IsNullOrWhiteSpace(name) || !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("installer_filename");
        string folder = Path.Combine(directory, "package-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
    /// <summary>
    /// Writes to a .new file first and then moves it over the target, so a partly written receipt
    /// is never left under the final name.
    /// </summary>
    public static void Write<T>(string name, T value) { Directory.CreateDirectory(DirectoryPath); string final = Path.Combine(DirectoryPath, name); File.WriteAllText(final + ".new", JsonSerializer.Serialize(value)); File.Move(final + ".new", final, true); }
    /// <summary>
    /// A missing file yields default, and a file over 16,000 bytes throws before it is parsed.
    /// </summary>
    public static T? Read<T>(string name) { string p = Path.Combine(DirectoryPath, name); if (!File.Exists(p)) return default; if (new FileInfo(p).Length > 16_000) throw new InvalidDataException("update_receipt"); return JsonSerializer.Deserialize<T>(File.ReadAllBytes(p)); }
    public static void Ready() { try { var request = Read<Pending>("pending-health.json"); if (request?.Target == StatusReport.Version) Write("health.json", new Ack(request.Nonce, StatusReport.Version, Environment.ProcessId)); } catch(Exception) { } }
    /// <summary>
    /// The trailing separator in the prefix keeps a sibling folder such as updates2 from matching;
    /// link files are refused as well.
    /// </summary>
    public static bool Cached(string path) { var full = Path.GetFullPath(path); return full.StartsWith(Path.GetFullPath(DirectoryPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && new FileInfo(path).LinkTarget == null; }
    public static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
    public static Cache? Previous() { try { var value = Read<Cache>("last-good.json"); if (value == null || !Cached(value.Package) || Hash(value.Package) != value.Sha256) return null; UpdatePackage.Verify(value.Package, value.Version); return value; } catch(Exception){ return null; } }
    public static void Remember(string package, string version) { UpdatePackage.Verify(package, version); Write("last-good.json", new Cache(package, version, Hash(package))); }
    /// <summary>
    /// Skips network paths, missing files, files over 150,000,000 bytes and links, and swallows any
    /// verification or copy failure, so registering never throws.
    /// </summary>
    public static void Register(string source) { if (source.StartsWith(@"\\") || !File.Exists(source) || new FileInfo(source).Length > 150_000_000 || new FileInfo(source).LinkTarget != null) return; try { UpdatePackage.Verify(source, StatusReport.Version); string file = NewPackagePath(DirectoryPath, Path.GetFileName(source)); File.Copy(source, file); Remember(file, StatusReport.Version); } catch(Exception) { } }
    /// <summary>
    /// Polls up to 60 times, about one second apart, for an Ack whose nonce, version and process id
    /// all match. It returns false early once the process exits, and treats any read or parse error
    /// as a miss.
    /// </summary>
    public static bool Healthy(Pending request, Process process) { for (int i = 0; i < 60; i++) { try { var ack = Read<Ack>("health.json"); if (ack?.Nonce == request.Nonce && ack.Version == request.Target && ack.Process == process.Id) return true; } catch(Exception) { } if (process.HasExited) return false; Thread.Sleep(1000); } return false; }
}
