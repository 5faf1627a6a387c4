/*
 * Opens an installer database through msi.dll and accepts a package only if it is signed by a
 * listed publisher, carries the expected upgrade code and product-name prefix, and has the
 * expected version. Verify throws InvalidDataException with a short reason code on any mismatch,
 * so callers treat a normal return as acceptance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LordeRix;

public static class UpdatePackage {
    public const string UpgradeCode = "{B33919A2-A75D-52BD-B807-B9C327977E7C}";
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiOpenDatabase(string path, nint mode, out uint database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiDatabaseOpenView(uint database, string query, out uint view);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(uint view, uint record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(uint view, out uint record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(uint handle);
    /// <summary>
    /// Reads one value from the installer's Property table. A failed query, a missing row or a
    /// failed string read throws, and both handles are closed in every case.
    /// </summary>
    private static string Property(uint database, string name) {
        uint view = 0, record = 0;
        try {
            if (MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property`='" + name + "'", out view) != 0 || MsiViewExecute(view, 0) != 0 || MsiViewFetch(view, out record) != 0) throw new InvalidDataException("installer_metadata");
            uint length = 1024; var value = new StringBuilder(1024); if (MsiRecordGetString(record, 1, value, ref length) != 0) throw new InvalidDataException("installer_metadata"); return value.ToString();
        } finally { if (record != 0) MsiCloseHandle(record); if (view != 0) MsiCloseHandle(view); }
    }
    public static void Verify(string path, string expectedVersion) {
        // The signature check runs first, so installer metadata is read only from packages that
        // pass it.
        if (!VerifiedUpdates.Trusted(path)) throw new InvalidDataException("publisher_verification_failed");
        uint database = 0;
        try {
            if (MsiOpenDatabase(path, IntPtr.Zero, out database) != 0) throw new InvalidDataException("installer_metadata");
            // The upgrade code is compared without regard to case, but the product-name prefix
            // must match exactly.
            if (!Property(database, "UpgradeCode").Equals(UpgradeCode, StringComparison.OrdinalIgnoreCase) || !Property(database, "ProductName").StartsWith("GalmeLix", StringComparison.Ordinal)) throw new InvalidDataException("wrong_product");
            if (Version.Parse(Property(database, "ProductVersion")).ToString(3) != Version.Parse(expectedVersion).ToString(3)) throw new InvalidDataException("wrong_version");
        } finally { if (database != 0) MsiCloseHandle(database); }
    }
}
