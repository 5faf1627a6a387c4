/*
 * Sends heartbeats and handles update prompts. StatusLoop reports each usable profile's folder
 * status every 45 seconds and stores any upgrade advice the server returns per profile;
 * UpgradeMessage turns that advice, or the update state, into the sidebar hint. CheckUpdate is the
 * manual path, asking before download and again before install.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace LordeRix;

public sealed partial class MainWindow
{
    private async Task StatusLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            // Payloads are built from state at this moment, before any sending starts.
            var reports = state.Profiles.Where(p => !p.SignedOut && !p.NeedsReconnect && p.Token != "").Select(p =>
                new { Id = p.Id, Token = p.Token, Payload = StatusReport.Create(state.Paused, p.Folders, state) }).ToArray();
            // Up to eight heartbeats run together, and each batch waits for its slowest: 19
            // profiles go out as 8, 8 and 3.
            foreach (var batch in reports.Chunk(8))
                await Task.WhenAll(batch.Select(async report =>
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    try
                    {
                        deadline.CancelAfter(TimeSpan.FromSeconds(10));
                        using var reporter = new Api { Token = report.Token };
                        var response = await reporter.Call("heartbeat", report.Payload, deadline.Token);
                        await Dispatcher.InvokeAsync(() => RecordUpgrade(report.Id, response));
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception) { }
                }));
            try { await Task.Delay(TimeSpan.FromSeconds(45), lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Manual update check, guarded against re-entry with updateChecking. If the release is not
    /// newer, says so. An unsigned release or a missing publisher hash opens the download page
    /// instead. Otherwise it downloads and verifies the package, then holds the gate, checks it
    /// again, starts Windows Installer on it and quits.
    /// </summary>
    private async Task CheckUpdate()
    {
        if (preview || updateChecking) return; updateChecking = true;
        var updateLock = false;
        if (upgradeButton is not null) upgradeButton.IsEnabled = false;
        if (upgradeHint is not null) upgradeHint.Text = T("새 버전 확인 중…", "Checking for updates…");
        try
        {
            var release = await VerifiedUpdates.Release(lifetime.Token);
            var version = release.GetProperty("version").GetString() ?? "";
            // Version.Parse throws on a missing or malformed version, which ends up in Error.
            if (Version.Parse(version) <= typeof(Program).Assembly.GetName().Version)
            {
                MessageBox.Show(this, T("현재 최신 버전입니다.", "You have the latest version."), "BELVINIX"); return;
            }
            if (!release.GetProperty("authenticode").GetBoolean() || VerifiedUpdates.PublisherSha256.Length == 0)
            {
                state.UpdateVersion = version; state.UpdateState = "available";
                Open(DownloadUrl()); return;
            }
            if (MessageBox.Show(this, T("새 버전을 다운로드하고 게시자 서명을 검증할까요? 설치는 다음 단계에서 선택합니다.\n", "Download the new version and verify its publisher? Installation is a separate choice.\n") + version, "BELVINIX", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            var directory = Path.Combine(vault.DirectoryPath, "updates");
            var package = await VerifiedUpdates.Download(api, state.Token, directory, release, lifetime.Token);
            if (MessageBox.Show(this, T("게시자 서명과 파일 해시를 확인했습니다. 프로그램을 종료하고 Windows 설치 프로그램을 열까요? 연결 설정과 기존 이력은 업데이트 후 유지합니다.", "Publisher signature and file hash are verified. Close this app and open Windows Installer? Connection settings and history are retained."), "BELVINIX", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // updateLock records that the gate was taken, so the finally releases it only then.
            cycle?.Cancel(); await gate.WaitAsync(lifetime.Token); updateLock = true;
            UpdatePackage.Verify(package, version);
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe")) { UseShellExecute = true, Arguments = "/i \"" + package + "\"" });
            Quit();
        }
        catch (Exception error) { Error(error, false); }
        finally
        {
            if (updateLock) gate.Release();
            updateChecking = false;
            if (upgradeButton is not null) upgradeButton.IsEnabled = true;
            if (upgradeHint is not null) upgradeHint.Text = UpgradeMessage();
        }
    }
    /// <summary>
    /// The first advice in dictionary order marked blocked or grace wins, with its deadline in
    /// local time when it parses; otherwise the hint shows the newer version or the installed one.
    /// </summary>
    private string UpgradeMessage()
    {
        foreach (var advice in upgradeAdvice.Values)
            if (advice.TryGetProperty("state", out var value) && value.GetString() is "blocked" or "grace")
            {
                var message = value.GetString() == "blocked"
                    ? T("새 파일 동기화: 업데이트 대기", "New uploads: update required")
                    : T("7일 유예 · 업데이트 필요", "7-day grace period · update required");
                if (advice.TryGetProperty("deadline", out var deadline) && DateTimeOffset.TryParse(deadline.GetString(), out var due))
                    message += "\n" + T("기한: ", "Update by: ") + due.ToLocalTime().ToString("yyyy-MM-dd HH:mm zzz");
                return message;
            }
        return state.UpdateState == "available"
            ? T("새 버전: ", "New version: ") + state.UpdateVersion
            : T("현재 버전: ", "Installed version: ") + StatusReport.Version;
    }
    private void RecordUpgrade(string id, JsonElement response)
    {
        // Advice from profiles that were removed or signed out is dropped first.
        foreach (var key in upgradeAdvice.Keys.Where(k => !state.Profiles.Any(p => p.Id == k && !p.SignedOut)).ToArray()) upgradeAdvice.Remove(key);
        // Clone lets the element outlive the response's document. A heartbeat without "upgrade"
        // leaves the profile's earlier advice in place.
        if (response.TryGetProperty("upgrade", out var advice)) upgradeAdvice[id] = advice.Clone();
        if (upgradeHint is not null) upgradeHint.Text = UpgradeMessage();
        if (upgradeButton is not null) upgradeButton.Content = T("업데이트 ↗", "Update ↗");
    }
    /// <summary>
    /// The language parameter is EN for English and KO otherwise.
    /// </summary>
    private string DownloadUrl() => "https://research-portal.example/download/?lang=" + (state.Language == "en" ? "EN" : "KO");
}
