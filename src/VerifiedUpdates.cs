/*
 * Fetches release metadata and installer packages over HTTPS and decides whether a file is
 * trusted. Release reads a small JSON document. Download checks that the release is newer than the
 * running assembly, streams the package into a fresh folder while enforcing the declared size, and
 * compares its SHA-256 with the declared hash. It then passes the file to UpdatePackage.Verify,
 * which calls Trusted for the Authenticode and publisher-certificate check. Both HTTP clients
 * refuse redirects and cookies.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace LordeRix;

public static class VerifiedUpdates {
    public static readonly string[] PublisherSha256 =
        [];
    [DllImport("wintrust.dll", CharSet=CharSet.Unicode, ExactSpelling=true)] private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    /// <summary>
    /// These structs mirror the native layouts passed to WinVerifyTrust, so field order and types
    /// must match, and each Size field is filled from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct FileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint Handle; public nint Subject; }
    private struct TrustData { public uint Size; public nint Policy; public nint Sip; public uint Ui; public uint Revocation; public uint Choice; public nint File; public uint State; public nint StateData; public nint Url; public uint Flags; public uint Context; public nint Signature; }

    /// <summary>
    /// Reads the body in 4 KB chunks and throws as soon as the total would pass 262,144 bytes, so
    /// an oversized response fails before parsing. The root element is cloned so it does not depend
    /// on the parsed document.
    /// </summary>
    public static async Task<JsonElement> Release(CancellationToken ct) { using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) }; using var response = await client.GetAsync("https://updates.example/download/folder-connector/release.json", HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode(); using var stream = await response.Content.ReadAsStreamAsync(ct); using var bytes = new MemoryStream(); var buffer = new byte[4096]; int read; while ((read = await stream.ReadAsync(buffer, ct)) > 0) { if (bytes.Length + read > 262_144) throw new InvalidDataException(); bytes.Write(buffer, 0, read); } return JsonDocument.Parse(bytes.ToArray()).RootElement.Clone(); }
    /// <summary>
    /// Accepts a file only when WinVerifyTrust returns zero and the SHA-256 of the signing
    /// certificate's raw bytes, as hex, matches an entry in PublisherSha256, ignoring case.
    /// </summary>
    public static bool Trusted(string path) {
        if (PublisherSha256.Length == 0) return false;
        var info = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = System.IO.Path.GetFullPath(path) };
        // The file info is copied to unmanaged memory because the trust data refers to it by
        // pointer; the finally block destroys and frees it.
        nint infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>()); Marshal.StructureToPtr(info, infoPointer, false);
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var data = new TrustData { Size=(uint)Marshal.SizeOf<TrustData>(), Ui=2, Revocation=1, Choice=1, File=infoPointer, State=1, Flags=0x80 };
        // Whatever the outcome, the finally block calls WinVerifyTrust a second time with State
        // changed to 2 before it releases the file info. A CryptographicException while reading
        // the certificate counts as untrusted.
        try { if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false; using var certificate = X509Certificate.CreateFromSignedFile(path); var digest = Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData())); return PublisherSha256.Contains(digest, StringComparer.OrdinalIgnoreCase); }
        catch (CryptographicException) { return false; } finally { data.State = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure<FileInfo>(infoPointer); Marshal.FreeHGlobal(infoPointer); }
    }
    public static async Task<string> Download(Api api, string token, string directory, JsonElement release, CancellationToken ct) {
        // Refuses to start unless the publisher list has entries and the release marks itself as
        // Authenticode-signed.
        if (PublisherSha256.Length == 0 || !release.GetProperty("authenticode").GetBoolean()) throw new InvalidOperationException("publisher_not_ready");
        var version = Version.Parse(release.GetProperty("version").GetString()!); if (version <= typeof(Program).Assembly.GetName().Version) throw new InvalidOperationException("update_not_newer");
        // The filename must be a bare .msi name, and the declared size must be between 1 and
        // 150,000,000 bytes; that size then bounds the download.
        var name = release.GetProperty("filename").GetString()!; var size = release.GetProperty("bytes").GetInt64(); if (name != Path.GetFileName(name) || !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || size <= 0 || size > 150_000_000) throw new InvalidDataException();
        var destination = UpdateHealth.NewPackagePath(directory, name);
        // CreateNew in the fresh folder means no existing file is replaced. The stream is cut off
        // once it passes the declared size and must match it exactly at the end. The lowercase-hex
        // SHA-256 must then equal the release's sha256 string exactly, and Verify checks the
        // signature, product and three-part version. Any failure, including cancellation, deletes
        // the file and rethrows.
        try { using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(5) }; using var request = new HttpRequestMessage(HttpMethod.Get, "https://updates.example/download/folder-connector/package/"); using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode(); await using var input = await response.Content.ReadAsStreamAsync(ct); await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var buffer = new byte[65536]; long received = 0; int read; while ((read = await input.ReadAsync(buffer, ct)) > 0) { received += read; if (received > size) throw new InvalidDataException(); await output.WriteAsync(buffer.AsMemory(0, read), ct); } if (received != size) throw new InvalidDataException(); } await using (var read = File.OpenRead(destination)) { if (Convert.ToHexStringLower(await SHA256.HashDataAsync(read, ct)) != release.GetProperty("sha256").GetString()) throw new InvalidDataException(); } UpdatePackage.Verify(destination, version.ToString(3)); return destination; } catch { if (File.Exists(destination)) File.Delete(destination); throw; }
    }
}
