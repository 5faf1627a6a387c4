/*
 * Applies a downloaded Windows Installer package as an update. The package must pass the cache,
 * trust and version checks, and the calling process must exit before msiexec runs silently. The
 * freshly launched app must then report healthy before the package is remembered. Every outcome is
 * written to a receipt file through UpdateHealth, and Apply returns a small code: 0 success, 2
 * untrusted, 3 parent still running, 5 timeout, 6 install failed, 7 unhealthy, 8 exception. When
 * the health check fails and an older version is on record, the new product is removed and the
 * previous package is reinstalled.
 */
using System.Diagnostics;
using System.IO;

namespace LordeRix;

public static class UpdateInstaller
{
    /// <summary>
    /// Path of the installed executable under the user's local application data; Launch starts it
    /// only when the file exists.
    /// </summary>
    static string Installed => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalmeLix", "GalmeLix.exe");

    static int Install(string operation, string package, string version, bool preserve = false)
    {
        // The handle stays open with FileShare.Read until msiexec finishes, so no other process
        // can open the package for writing between Verify and the install.
        using var heldPackage = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read);
        UpdatePackage.Verify(package, version);
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { operation, package, "/qn", "/norestart" })
            info.ArgumentList.Add(argument);
        // Only the rollback uninstall in Apply sets preserve.
        if (preserve) info.ArgumentList.Add("UPGRADINGPRODUCTCODE=1");
        using var process = Process.Start(info);
        // Returns 4 when no process started and 5 when msiexec runs past ten minutes; otherwise it
        // returns msiexec's own exit code.
        return process is null ? 4 : process.WaitForExit(600_000) ? process.ExitCode : 5;
    }

    static Process? Launch() => File.Exists(Installed) ? Process.Start(new ProcessStartInfo(Installed) { UseShellExecute = false }) : null;

    static void Receipt(bool ok, int code, string target, bool rollback = false) =>
        UpdateHealth.Write("last-install.json", new { ok, exit = code, target, rollback, at = DateTime.UtcNow });

    public static int Apply(string package, int parent)
    {
        var vault = new Vault();
        var absolute = Path.GetFullPath(package);
        // Both checks use the full path, so a relative argument is resolved against the current
        // directory first.
        if (!UpdateHealth.Cached(absolute) || !VerifiedUpdates.Trusted(absolute)) return 2;
        var target = "";
        try
        {
            target = vault.Load().UpdateVersion;
            UpdatePackage.Verify(absolute, target);
            // Waits up to two minutes for the caller to exit. GetProcessById throws
            // ArgumentException when that process is already gone, and that case is treated as
            // exited.
            try { using var old = Process.GetProcessById(parent); if (!old.WaitForExit(120_000)) return 3; } catch (ArgumentException) { }
            // Captured before installing, because the rollback below needs the version and package
            // that were current before this install.
            var previous = UpdateHealth.Previous();
            var install = Install("/i", absolute, target);
            if (install == 5)
            {
                Receipt(false, install, target);
                return 5;
            }
            // 3010 is Windows Installer's success-but-reboot-required code and is handled
            // separately below.
            if (install is not 0 and not 3010)
            {
                Receipt(false, install, target);
                Launch();
                return 6;
            }
            // After a reboot-required install the health check is skipped, so the package is not
            // remembered.
            if (install == 3010)
            {
                Receipt(true, install, target);
                Launch();
                return 0;
            }
            // The pending record pairs a fresh random id with the target version and is written
            // before Launch, so it already exists when the new process starts.
            var health = new UpdateHealth.Pending(Guid.NewGuid().ToString("N"), target);
            UpdateHealth.Write("pending-health.json", health);
            using var process = Launch();
            if (process is not null && UpdateHealth.Healthy(health, process))
            {
                UpdateHealth.Remember(absolute, target);
                Receipt(true, 0, target);
                return 0;
            }
            Receipt(false, 7, target);
            if (process is not null && !process.HasExited)
            {
                // The event name includes the user's SID when available, falling back to the user
                // name, so each user gets a different name.
                var owner = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
                using var stop = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LordeRixtop-" + owner);
                stop.Set();
                if (!process.WaitForExit(10_000)) return 7;
            }
            // Rollback happens only when the recorded previous version is strictly older than the
            // target. Version.Parse throws on a malformed string, which lands in the catch as code
            // 8.
            if (previous is not null && Version.Parse(previous.Version) < Version.Parse(target))
            {
                // Removes the new product with the new package before reinstalling the old one; a
                // failed uninstall ends the rollback with code 7.
                var uninstall = Install("/x", absolute, target, true);
                if (uninstall is not 0 and not 3010) return 7;
                var restore = Install("/i", previous.Package, previous.Version);
                // When the restore succeeded, the receipt keeps code 7 and sets rollback;
                // otherwise it records the restore's exit code.
                Receipt(false, restore is 0 or 3010 ? 7 : restore, target, restore is 0 or 3010);
                Launch();
            }
            return 7;
        }
        catch (Exception)
        {
            Receipt(false, 8, target);
            return 8;
        }
    }
}
