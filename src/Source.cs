/*
 * Reads a connected folder. Allowed decides which forward-slash relative paths may be sent,
 * ValidateRoot refuses roots that must never be connected, Enumerate walks a root lazily without
 * following links and Inspect keeps a bounded preview of the same walk. Hash gives lowercase hex
 * SHA-256, Identity a file id that survives a rename, and OneDriveRoots the folders this PC's
 * OneDrive app syncs.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace LordeRix;

public static class Source
{
    static readonly HashSet<string> DependencyTrees = new(["node_modules", "__pycache__", "site-packages", "bower_components"], StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> RefusedExtensions = new([".pem", ".key", ".pfx", ".p12", ".ppk", ".exe", ".dll", ".msi", ".bat", ".cmd", ".ps1", ".vbs", ".scr", ".com"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Offline, recall-on-open and recall-on-data-access mark a cloud placeholder.
    /// </summary>
    const FileAttributes OnlineOnly = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

    public static bool Allowed(string relative)
    {
        if (relative.Contains('\\')) return false;
        var segments = relative.Split('/');
        // 32 segments at most, none empty, "." or "..", none hidden and none a dependency tree.
        if (segments.Length > 32 || segments.Any(s => s == "" || s.StartsWith('.') || DependencyTrees.Contains(s))) return false;
        return !RefusedExtensions.Contains(Path.GetExtension(segments[^1]));
    }

    public static string ValidateRoot(string path)
    {
        if (path.StartsWith(@"\\") || path.StartsWith("//")) throw new IOException("unsafe_root");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var info = new DirectoryInfo(full);
        if (!info.Exists) throw new DirectoryNotFoundException();
        if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), full, StringComparison.OrdinalIgnoreCase))
            throw new IOException("unsafe_root");
        // A system folder and everything below it is refused; a special folder this system lacks
        // comes back empty and is skipped.
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
        {
            var system = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(special));
            if (system != "" && (full.Equals(system, StringComparison.OrdinalIgnoreCase) || full.StartsWith(system + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("unsafe_root");
        }
        // OneDrive placeholders are reparse points too; only a symbolic link or junction is a link.
        if (info.LinkTarget != null) throw new IOException("linked_root");
        return full;
    }

    /// <summary>
    /// Yields each file that may be sent and adds it to the summary's totals. A missing root or a
    /// folder that cannot be read makes the summary incomplete instead of throwing.
    /// </summary>
    public static IEnumerable<Candidate> Enumerate(FolderState folder, Scan summary, CancellationToken ct)
    {
        if (folder.Root == "" || !Directory.Exists(folder.Root)) { summary.Complete = false; yield break; }
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Root));
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(root)]);
        var options = new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = false };
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            FileSystemInfo[] entries;
            try { entries = pending.Pop().GetFileSystemInfos("*", options); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { summary.Complete = false; continue; }
            foreach (var entry in entries)
            {
                var relative = Path.GetRelativePath(root, entry.FullName).Replace('\\', '/');
                // Links are never followed, and hidden or system entries are never sent.
                var refused = !Allowed(relative) || (entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
                    (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && entry.LinkTarget != null);
                if (entry is DirectoryInfo directory)
                {
                    if (folder.Subfolders && !refused) pending.Push(directory);
                    continue;
                }
                if (refused) { summary.ExcludedFiles++; continue; }
                var file = (FileInfo)entry;
                var online = (file.Attributes & OnlineOnly) != 0;
                summary.TotalFiles++;
                summary.TotalBytes += file.Length;
                if (online) summary.OnlineFiles++;
                yield return new Candidate(file.FullName, relative, "", file.Length, file.LastWriteTimeUtc.Ticks, online);
            }
        }
    }

    /// <summary>
    /// The review scan: totals count every file, while Files keeps only the first 1,000.
    /// </summary>
    public static Scan Inspect(FolderState folder, CancellationToken ct = default)
    {
        var scan = new Scan();
        foreach (var candidate in Enumerate(folder, scan, ct))
            if (scan.Files.Count < 1_000) scan.Files.Add(candidate);
        return scan;
    }

    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> Hash(Stream stream, CancellationToken ct) => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));

    /// <summary>
    /// The volume serial and file index on Windows; elsewhere the device and inode from fstat,
    /// which are the first two 8-byte fields of struct stat on x86-64 and arm64. "" when neither
    /// can be read.
    /// </summary>
    public static string Identity(FileStream stream)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // BY_HANDLE_FILE_INFORMATION as 13 DWORDs: the volume serial is the 8th, the file
                // index the last two.
                var info = new uint[13];
                return GetFileInformationByHandle(stream.SafeFileHandle, info) ? $"{info[7]:x8}-{info[11]:x8}{info[12]:x8}" : "";
            }
            var stat = new byte[256];
            return fstat((int)stream.SafeFileHandle.DangerousGetHandle(), stat) == 0 ? $"{BitConverter.ToUInt64(stat, 0):x}-{BitConverter.ToUInt64(stat, 8):x}" : "";
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return ""; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, [Out] uint[] information);

    [DllImport("libc", SetLastError = true)]
    static extern int fstat(int descriptor, [Out] byte[] buffer);

    public static List<string> OneDriveRoots() =>
        new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }.Select(Environment.GetEnvironmentVariable)
            .OfType<string>().Where(path => path != "" && Directory.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
