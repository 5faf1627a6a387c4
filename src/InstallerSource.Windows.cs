/*
 * Checks that a local installer package matches the installed release. Unless it already is the
 * installed cached package, copies it into a per-hash folder and adds that folder as an install
 * source for the product. Cache drives every step and reports through its return code, while
 * Property, Query and PackageCode read package metadata. Any failure is an exception caught in
 * Cache, and every opened Windows Installer handle is closed in a finally block.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LordeRix;

public static class InstallerSource
{
    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabase", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabase(string path, nint mode, out uint database);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenView", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);

    [DllImport("msi.dll", EntryPoint = "MsiViewExecute")]
    private static extern uint MsiViewExecute(uint view, uint record);

    [DllImport("msi.dll", EntryPoint = "MsiViewFetch")]
    private static extern uint MsiViewFetch(uint view, out uint record);

    [DllImport("msi.dll", EntryPoint = "MsiRecordGetString", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);

    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint length);

    [DllImport("msi.dll", EntryPoint = "MsiSourceListGetInfo", CharSet = CharSet.Unicode)]
    private static extern uint MsiSourceListGetInfo(
        string product, string user, uint context, uint options, string property,
        StringBuilder value, ref uint length);

    [DllImport("msi.dll", EntryPoint = "MsiSourceListAddSourceEx", CharSet = CharSet.Unicode)]
    private static extern uint MsiSourceListAddSourceEx(
        string product, string user, uint context, uint options, string source, uint index);

    [DllImport("msi.dll", EntryPoint = "MsiGetSummaryInformation", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetSummaryInformation(uint database, string file, uint count, out uint summary);

    [DllImport("msi.dll", EntryPoint = "MsiSummaryInfoGetProperty", CharSet = CharSet.Unicode)]
    private static extern uint MsiSummaryInfoGetProperty(
        uint summary, uint property, out uint type, out int number, nint time, StringBuilder value, ref uint length);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle")]
    private static extern uint MsiCloseHandle(uint handle);

    // Wire contract: 0 ready, 2 failed.
    public static int Cache(string source)
    {
        // Handles to the given package and the installed package's cached copy; zero means not
        // opened, which the finally block relies on.
        uint current = 0, running = 0;
        try
        {
            var path = Path.GetFullPath(source);
            // Network (\\ prefixed) paths, missing files, links and files over 150,000,000 bytes
            // are refused before anything is opened.
            if (path.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(path) ||
                new FileInfo(path).LinkTarget is not null || new FileInfo(path).Length > 150_000_000)
                throw new InvalidDataException("installer_source");

            // Held open with FileShare.Read until Cache returns, so no other process can write the
            // file between the checks, the hash and the copy; this same stream is hashed below
            // from position zero.
            using var snapshot = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (MsiOpenDatabase(path, nint.Zero, out current) != 0)
                throw new InvalidDataException("installer_source");
            var code = Property(current, "ProductCode");
            // A product code that is not a GUID throws here and ends as status 2.
            Guid.Parse(code);
            // Only a package with the expected upgrade code, the version from StatusReport.Version
            // and the expected name prefix passes.
            if (!Property(current, "UpgradeCode").Equals(
                    UpdatePackage.UpgradeCode,
                    StringComparison.OrdinalIgnoreCase) ||
                Property(current, "ProductVersion") != StatusReport.Version ||
                !Property(current, "ProductName").StartsWith(
                    "GalmeLix", StringComparison.Ordinal))
                throw new InvalidDataException("wrong_installer");

            uint size = 4096;
            var value = new StringBuilder(4096);
            // LocalPackage gives the path of the installed product's cached package; failing to
            // get or open it means the product is not installed.
            if (MsiGetProductInfo(code, "LocalPackage", value, ref size) != 0 ||
                MsiOpenDatabase(value.ToString(), nint.Zero, out running) != 0)
                throw new InvalidDataException("installer_not_installed");
            // Both packages must agree on product code, version and package code.
            if (Property(running, "ProductCode") != code ||
                Property(running, "ProductVersion") != StatusReport.Version ||
                PackageCode(running) != PackageCode(current))
                throw new InvalidDataException("installer_registration_mismatch");
            // The given file is the installed cached package itself, so there is nothing to copy
            // or register.
            if (path.Equals(Path.GetFullPath(value.ToString()), StringComparison.OrdinalIgnoreCase))
                return 0;
            size = 1024;
            var local = new StringBuilder(1024);
            if (MsiSourceListGetInfo(code, null, 2, 0, "PackageName", local, ref size) != 0)
                throw new InvalidDataException("installer_registered_name");
            var name = local.ToString();
            // Only a bare file name ending in .msi is accepted, since any directory part would
            // place the copy outside its hash folder.
            if (name != Path.GetFileName(name) ||
                !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("installer_registered_name");
            // The digest covers exactly the bytes the checks above read, names the cache folder
            // and is compared again after copying.
            var digest = Convert.ToHexStringLower(SHA256.HashData(snapshot));
            var parent = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BELVINIX", "FolderConnector", "installer-sources");
            // Each level is created and then checked, so a directory that is a link is refused
            // instead of written through.
            Directory.CreateDirectory(parent);
            NoLink(parent);
            var root = Path.Combine(parent, digest);
            Directory.CreateDirectory(root);
            NoLink(root);
            var destination = Path.Combine(root, name);
            // An existing copy is reused only as a regular file with the same hash; otherwise the
            // run fails rather than overwrite it.
            if (File.Exists(destination))
            {
                if (new FileInfo(destination).LinkTarget is not null ||
                    UpdateHealth.Hash(destination) != digest)
                    throw new InvalidDataException("installer_cache_conflict");
            }
            else
            {
                File.Copy(path, destination, false);
                if (UpdateHealth.Hash(destination) != digest)
                    throw new InvalidDataException("installer_cache_hash");
            }
            // Registers the hash folder, with a trailing separator, as a source for the product.
            if (MsiSourceListAddSourceEx(
                    code, null, 2, 1, root + Path.DirectorySeparatorChar, 0) != 0)
                throw new InvalidDataException("installer_source_registration");
            // Written only after registration succeeds, so registered is always true here.
            File.WriteAllText(Path.Combine(root, "source.json"),
                JsonSerializer.Serialize(new { version = StatusReport.Version,
                    sha256 = digest, filename = name, registered = true }));
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 2;
        }
        finally
        {
            if (running != 0)
                MsiCloseHandle(running);
            if (current != 0)
                MsiCloseHandle(current);
        }
    }

    /// <summary>
    /// Fetches only the first row and returns its column 1, up to 4096 characters; a failed open,
    /// execute or fetch, including no matching row, throws installer_metadata.
    /// </summary>
    private static string Query(uint database, string sql)
    {
        uint view = 0, record = 0;
        try
        {
            if (MsiDatabaseOpenView(database, sql, out view) != 0 ||
                MsiViewExecute(view, 0) != 0 || MsiViewFetch(view, out record) != 0)
                throw new InvalidDataException("installer_metadata");
            uint size = 4096;
            var value = new StringBuilder(4096);
            if (MsiRecordGetString(record, 1, value, ref size) != 0)
                throw new InvalidDataException("installer_metadata");
            return value.ToString();
        }
        finally
        {
            if (record != 0) MsiCloseHandle(record);
            if (view != 0) MsiCloseHandle(view);
        }
    }

    private static string Property(uint database, string name)
    {
        return Query(database, "SELECT `Value` FROM `Property` WHERE `Property`='" + name + "'");
    }

    /// <summary>
    /// Returns summary property 9 reparsed as a GUID, so "{1A2B…}" and "{1a2b…}" both become
    /// lowercase hyphenated text without braces and compare equal; a non-GUID value throws.
    /// </summary>
    private static string PackageCode(uint database)
    {
        uint summary = 0;
        try
        {
            if (MsiGetSummaryInformation(database, null, 0, out summary) != 0)
                throw new InvalidDataException("installer_package");
            uint size = 128;
            var value = new StringBuilder(128);
            if (MsiSummaryInfoGetProperty(
                    summary, 9, out _, out _, nint.Zero, value, ref size) != 0)
                throw new InvalidDataException("installer_package");
            return Guid.Parse(value.ToString()).ToString();
        }
        finally
        {
            if (summary != 0)
                MsiCloseHandle(summary);
        }
    }

    private static void NoLink(string path)
    {
        if (new DirectoryInfo(path).LinkTarget is not null)
            throw new InvalidDataException("installer_cache_link");
    }
}
