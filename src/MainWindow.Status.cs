/*
 * Renders the folder dashboard, folder details, the destination chooser and the activity list, and
 * handles sign-out. Small helpers turn a profile into account and grant labels and find or select
 * the profile that owns a folder. SignOut marks everything signed out and queues revocations;
 * FlushSignOuts, also run by Worker, delivers them once the server can be reached and only then
 * clears the tokens.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace LordeRix;

public sealed partial class MainWindow
{
    private string AccountLabel(ProjectProfile p) =>
        p.SignedOut ? T("로그아웃됨", "Signed out")
        : p.Context is null ? T("계정 확인 필요", "Account verification needed")
        : p.Context.Name + " · " + p.Context.Email;
    private string GrantLabel(ProjectProfile p) => p.Context?.Grant ?? T("연구과제 확인 필요", "Grant verification needed");
    /// <summary>
    /// Matches by reference or by RootKey, so a copied draft still finds its owner; the first
    /// profile in list order wins.
    /// </summary>
    private ProjectProfile? FolderOwner(FolderState f) => state.Profiles.FirstOrDefault(p => p.Folders.Contains(f) || p.Folders.Any(v => v.RootKey == f.RootKey));
    /// <summary>
    /// Callers hold the gate, since this switches the active profile and the shared client's token.
    /// </summary>
    private void SelectFolderOwner(FolderState f)
    {
        var profile = FolderOwner(f) ?? throw new IOException("context_mismatch");
        if (profile.SignedOut || profile.NeedsReconnect) throw new IOException("access_denied_or_expired");
        state.SelectProfile(profile.Id); api.Token = state.Token;
    }

    /// <summary>
    /// Checks run in priority order, so a signed-out folder that is also paused shows "Sign in
    /// needed"; only a usable, unpaused folder with a location shows the last engine status.
    /// </summary>
    private string FolderStatus(ProjectProfile p, FolderState f)
    {
        if (p.SignedOut) return T("로그인 필요", "Sign in needed");
        if (p.NeedsReconnect) return T("다시 연결 필요", "Reconnect needed");
        if (f.Removed) return f.RemovePending ? T("연결 해제 전달 대기", "Unlink pending") : T("연결 해제됨", "Unlinked");
        if (state.Paused) return T("전체 일시중지", "All paused");
        if (f.LocalPaused) return T("이 폴더 일시중지", "Folder paused");
        if (f.RemotePaused) return T("LUNA에서 일시중지", "Paused in BELVINIX");
        if (f.Root == "") return T("폴더 위치 선택 필요", "Choose folder location");
        if (f.SourceId != "" && !f.CollectorActive) return T("다른 PC에서 수집", "Collected on another PC");
        return p.LastStatus switch
        {
            "uploading" => T("전송 중", "Uploading"), "cloud_wait" => T("온라인 파일 대기", "Online files waiting"),
            "metered" => T("네트워크 비용 확인 대기", "Waiting for unmetered network"),
            "network_wait" => T("인터넷 연결 대기", "Waiting for connection"),
            "received" => T("서버 접수 완료", "Received by BELVINIX"), "ready" => T("변경 확인 대기", "Waiting for changes"),
            _ => T("확인 필요 · ", "Check needed · ") + p.LastStatus,
        };
    }
    private WrapPanel Actions(StackPanel p) { var row = new WrapPanel(); p.Children.Add(row); return row; }
    /// <summary>
    /// Lists signed-in stored accounts, plus signed-in profiles whose account is not stored,
    /// grouped by account id (or profile id when there is no context) so each appears once.
    /// </summary>
    private void UpdateAccountHeader()
    {
        accountHeader.Children.Clear();
        var accounts = state.Accounts.Where(a => !a.SignedOut).Select(a => a.Name + " · " + a.Email)
            .Concat(state.Profiles.Where(p => !p.SignedOut && state.Accounts.All(a => a.Id != p.Context?.AccountId))
                .GroupBy(p => p.Context?.AccountId ?? p.Id).Select(g => AccountLabel(g.First())))
            .ToArray();
        var row = new DockPanel();
        var button = Button(accounts.Length == 0 ? T("로그인", "Sign in") : T("계정 보기", "Account"), () => Navigate("account"), true);
        DockPanel.SetDock(button, Dock.Right); row.Children.Add(button);
        var who = Text((accounts.Length == 0 ? T("LUNA에 로그인하세요", "Sign in to BELVINIX") : string.Join("  /  ", accounts)) + "\n" + T("이 PC · ", "This PC · ") + Environment.MachineName, 12);
        who.Foreground = muted; who.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(who);
        accountHeader.Children.Add(row);
    }

    /// <summary>
    /// Shows every active folder across profiles with status, destination and receipt counts,
    /// optionally grouped by grant, and unlinked folders in a collapsed list.
    /// </summary>
    private void Dashboard()
    {
        var folders = state.Profiles.SelectMany(p => p.Folders.Where(f => !f.Removed).Select(f => (profile: p, folder: f)))
            .ToArray();
        body.Children.Add(Text(T("내 폴더", "My folders"), 30, true));
        body.Children.Add(Text(folders.Length + T("개 폴더 · PC → BELVINIX 자동 반영", " folders · PC → BELVINIX automatic intake"), 14));
        var tools = new StackPanel(); body.Children.Add(tools);
        var actions = Actions(tools);
        actions.Children.Add(Button(T("＋ 폴더 연결", "＋ Connect folder"), () => { draft = null; draftProfileId = ""; Navigate("folders"); }));
        actions.Children.Add(Button(state.Paused ? T("전체 재개", "Resume all") : T("전체 일시중지", "Pause all"), () =>
        {
            // With every profile signed out, the pause button leads to the account screen instead
            // of toggling.
            if (state.Profiles.All(p => p.SignedOut)) { Navigate("account"); return; }
            state.Paused = !state.Paused;
            if (state.Paused) cycle?.Cancel();
            Save(); Render();
        }, true));
        actions.Children.Add(Button(T("지금 확인", "Check now"), () => _ = CheckAll(), true));
        Check(tools, T("연구과제별로 묶어 보기", "Group by research grant"), state.GroupByGrant, v => { state.GroupByGrant = v; Save(); Render(); });
        if (folders.Length == 0)
            Card(T("첫 연구 폴더를 연결하세요", "Connect your first research folder"), T("OneDrive 또는 PC 폴더를 선택하고 등록할 프로젝트를 확인하면 됩니다.", "Choose a OneDrive or PC folder, then confirm its destination project."));
        // Sorting by grant label, then project, lets a heading be inserted each time the label
        // changes.
        var grouped = state.GroupByGrant
            ? folders.OrderBy(v => GrantLabel(v.profile)).ThenBy(v => v.profile.Project).ToArray()
            : folders;
        string? currentGrant = null;
        foreach (var item in grouped)
        {
            var p = item.profile; var f = item.folder;
            var grant = GrantLabel(p);
            if (state.GroupByGrant && currentGrant != grant) { body.Children.Add(Text(grant, 20, true)); currentGrant = grant; }
            var card = Card("▰  " + f.Label);
            var statusRow = new DockPanel();
            var status = Text(FolderStatus(p, f), 13, true); status.Foreground = teal;
            statusRow.Children.Add(status); card.Children.Add(statusRow);
            card.Children.Add(Text(f.Root == "" ? T("이 PC의 폴더 위치를 선택하세요", "Choose a folder on this PC") : f.Root, 12));
            card.Children.Add(Text("↓  " + grant + "  →  " + p.Project, 16, true));
            // The account line appears only when profiles cover more than one account id; a
            // profile without context counts as its own null id.
            if (state.Profiles.Select(v => v.Context?.AccountId).Distinct().Count() > 1)
                card.Children.Add(Text(AccountLabel(p), 12));
            // Server counts come from the context entry matching the folder's binding; without
            // one, the local receipt count is shown.
            var receipt = p.Context?.Bindings.FirstOrDefault(b => b.Id == f.Binding);
            card.Children.Add(Text(T("최근 PC 확인: ", "Last PC scan: ") + (f.LastScan?.ToLocalTime().ToString("g") ?? "—")
                + "\n" + (receipt is null ? f.Files.Count(v => v.Record != "") + T("개 접수 이력 · 보존 상태 확인 대기", " receipt history · preservation status awaiting refresh")
                    : T("서버 접수 ", "Received ") + receipt.Received + T(" · 원본 보존 ", " · Preserved ") + receipt.Preserved + T(" · 본문 추출 ", " · Text extracted ") + receipt.Extracted)
                + (p.Context is null ? "" : " · " + p.Context.Verified.ToLocalTime().ToString("t")), 12));
            var row = Actions(card);
            row.Children.Add(Button(T("상세 보기", "Details"), () => { detailProfileId = p.Id; detailFolder = f; Navigate("detail"); }, true));
            row.Children.Add(Button(f.LocalPaused ? T("이 폴더 재개", "Resume folder") : T("이 폴더 중지", "Pause folder"), () =>
            { f.LocalPaused = !f.LocalPaused; if (f.LocalPaused) cycle?.Cancel(); Save(); Render(); }, true));
            if (p.SignedOut || p.NeedsReconnect) row.Children.Add(Button(T("다시 로그인", "Sign in again"), () => Navigate("account")));
            foreach (var text in card.Children.OfType<TextBlock>()) text.Margin = new Thickness(0, 0, 0, 6);
        }

        var removed = state.Profiles.SelectMany(p => p.Folders.Where(f => f.Removed).Select(f => (profile: p, folder: f))).ToArray();
        if (removed.Length > 0)
        {
            var unlinked = new StackPanel();
            body.Children.Add(new Expander { Header = T("해제한 폴더 · ", "Unlinked folders · ") + removed.Length, Content = unlinked });
            foreach (var (profile, folder) in removed)
                unlinked.Children.Add(Button(folder.Label + " → " + profile.Project, () =>
                { detailProfileId = profile.Id; detailFolder = folder; Navigate("detail"); }, true));
        }
        body.Children.Add(Text(T("PC에서 삭제해도 LUNA의 자료와 버전은 보존됩니다. OneDrive 클라우드 최신성과 AI 분석 완료를 뜻하지 않습니다.",
            "Local deletions preserve BELVINIX materials and versions. This does not verify OneDrive cloud freshness or AI analysis."), 12));
    }

    /// <summary>
    /// Clears the retry schedule and failure counts of every profile and the status-only throttle,
    /// so the next non-forced tick treats all profiles as due; if the gate is busy, that tick is
    /// skipped but the reset stays.
    /// </summary>
    private async Task CheckAll()
    {
        foreach (var profile in state.Profiles)
        {
            profile.NextAttempt = DateTime.MinValue;
            profile.Failures = 0;
        }
        nextManagementCheck.Clear();
        await TickNow(false);
        await RefreshContexts(true);
    }

    private void FolderDetails()
    {
        var profile = state.Profiles.FirstOrDefault(p => p.Id == detailProfileId);
        var f = detailFolder;
        // Falls back to the dashboard when the stored profile or folder is gone.
        if (profile is null || f is null) { Dashboard(); return; }
        body.Children.Add(Button(T("← 내 폴더", "← My folders"), () => Navigate("status"), true));
        var card = Card(f.Label, f.Root);
        card.Children.Add(Text(GrantLabel(profile) + " → " + profile.Project, 20, true));
        card.Children.Add(Text(AccountLabel(profile)));
        card.Children.Add(Text(FolderStatus(profile, f), 17, true));
        card.Children.Add(Text((f.Subfolders ? T("하위 폴더 포함", "Includes subfolders") : T("이 폴더만", "This folder only"))
            + "\n" + (f.CloudDownload ? T("온라인 전용 파일 다운로드 허용", "Online-only downloads allowed") : T("온라인 전용 파일 대기", "Online-only files wait"))));
        card.Children.Add(Button(T("BELVINIX 프로젝트 열기 ↗", "Open BELVINIX project ↗"), () => Open("https://research-portal.example/workspace/scope/project/" + profile.ProjectId + "/"), true));
        if (profile.SignedOut || profile.NeedsReconnect)
            card.Children.Add(Button(T("다시 로그인", "Sign in again"), () => Navigate("account")));
        else
        {
            if (f.Root == "")
                card.Children.Add(Button(T("이 PC의 폴더 위치 선택", "Choose this PC's folder location"), () => LocateFolder(f)));
            card.Children.Add(Button(f.Removed ? T("이 폴더 다시 연결", "Reconnect this folder") : T("폴더 설정 바꾸기", "Edit folder settings"),
                () => { draftProfileId = profile.Id; draft = CopyFolder(f); Navigate("preview"); }, true));
            // Unlinked folders only get the reconnect button, not another unlink.
            if (!f.Removed) card.Children.Add(Button(T("폴더 연결 해제…", "Unlink folder…"), () => RemoveFolder(f), true));
            var advanced = new StackPanel();
            body.Children.Add(new Expander { Header = T("여러 PC에서 같은 자료 연결 · 고급", "Multiple PCs sharing material history · Advanced"), Content = advanced });
            advanced.Children.Add(Text(T("원본·자료 ID를 유지하고 수집 담당 PC만 바꿉니다.", "Preserve material IDs and history while changing the collecting PC."), 14));
            if (f.SourceId == "") advanced.Children.Add(Button(T("다른 PC와 같은 자료로 연결", "Make source available to another PC"), () => RegisterSource(f), true));
            else if (!f.CollectorActive) advanced.Children.Add(Button(T("이 PC로 수집 담당 바꾸기", "Switch collection to this PC"), () => TakeOver(f), true));
            advanced.Children.Add(Button(T("이 프로젝트의 기존 자료 연결", "Existing sources in this project"), () =>
            { detailProfileId = profile.Id; _ = SharedSources(); }, true));
        }
    }

    /// <summary>
    /// Step two: profiles whose account is not a usable stored account are offered directly, then
    /// the stored accounts' projects load asynchronously into the destination card. Without a draft
    /// it shows folder selection instead.
    /// </summary>
    private void ChooseDestination()
    {
        body.Children.Add(Text(T("2 / 3  등록할 프로젝트", "2 / 3  Destination project"), 28, true));
        if (draft is null) { Folders(); return; }
        Card(draft.Label, draft.Root);
        foreach (var account in state.Profiles.Where(p => !p.SignedOut && !p.NeedsReconnect
            && !state.Accounts.Any(a => a.Id == p.Context?.AccountId && !a.SignedOut && !a.NeedsReconnect)))
        {
            var choice = Card(GrantLabel(account) + " → " + account.Project, AccountLabel(account));
            choice.Children.Add(Button(T("이 프로젝트에 연결 →", "Connect to this project →"), () => { draftProfileId = account.Id; Navigate("preview"); }));
        }
        var destinations = Card(T("등록할 프로젝트 선택", "Choose the destination project"),
            T("로그인한 계정에서 접근할 수 있는 프로젝트입니다.", "Projects available to your signed-in account."));
        if (state.Accounts.Any(account => !account.SignedOut && !account.NeedsReconnect))
            _ = LoadDestinations(destinations, draft);
        else destinations.Children.Add(Text(T("먼저 BELVINIX 계정에 로그인하세요. 여기서는 프로젝트를 연결하지 않습니다.", "Sign in to your BELVINIX account first. No project is connected during sign-in.")));
        destinations.Children.Add(Button(T("계정 로그인 / 갱신", "Sign in / renew account"), () => _ = Connect(destinations)));
        destinations.Children.Add(Button(T("프로젝트 다시 불러오기", "Reload projects"), () => Navigate("target"), true));
        destinations.Children.Add(Button(T("← 폴더 다시 선택", "← Choose another folder"), () => Navigate("folders"), true));
    }

    /// <summary>
    /// After confirmation, stops pairing and the running pass, remembers the current pause setting,
    /// pauses, and marks every profile and account signed out, queuing revocation for those holding
    /// a token. The flush runs only after the gate is released, since FlushSignOuts takes it
    /// without waiting; if something else grabs it first, Worker retries.
    /// </summary>
    private async Task SignOut()
    {
        if (preview) return;
        if (MessageBox.Show(this, T("이 PC의 모든 BELVINIX 연결에서 로그아웃할까요? 자동 전송을 멈추고 폴더 설정·자료 이력은 보존합니다.", "Sign out of all BELVINIX connections on this PC? Uploads stop; folder mappings and materials remain."), "BELVINIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        pairing?.Cancel(); cycle?.Cancel(); await gate.WaitAsync();
        try
        {
            state.StoreCurrent();
            state.PausedBeforeSignOut = state.Paused;
            state.Paused = true;
            foreach (var profile in state.Profiles) { profile.SignedOut = true; profile.RevokePending = profile.Token != ""; }
            foreach (var account in state.Accounts) { account.SignedOut = true; account.RevokePending = account.Token != ""; }
            Save(); Render();
        }
        finally { gate.Release(); }
        await FlushSignOuts();
        Render();
    }

    /// <summary>
    /// Revokes queued tokens for accounts, then for profiles, each with an eight-second limit. A
    /// success or authorisation failure (also 404 for accounts) clears the pending flag and the
    /// stored token. Network errors, timeouts and other server errors skip to the next entry,
    /// keeping the token for a later try.
    /// </summary>
    private async Task FlushSignOuts()
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            foreach (var account in state.Accounts.Where(a => a.SignedOut && a.RevokePending).ToArray())
            {
                using var client = new Api { Token = account.Token };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    await client.Call("account_disconnect", new { }, timeout.Token);
                    account.RevokePending = false;
                }
                catch (ApiError error) when (error.Status is 401 or 403 or 404) { account.RevokePending = false; }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException or ApiError) { continue; }
                account.Token = "";
                Save();
            }
            foreach (var profile in state.Profiles.Where(p => p.SignedOut && p.RevokePending).ToArray())
            {
                using var client = new Api { Token = profile.Token };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    await client.Call("disconnect", new { }, timeout.Token);
                    profile.RevokePending = false;
                }
                catch (ApiError error) when (error.Status is 401 or 403) { profile.RevokePending = false; }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException or ApiError) { continue; }
                profile.Token = "";
                // The active profile's working token is cleared too, so the shared client stops
                // using it after the next assignment.
                if (state.ActiveProfile == profile.Id) state.Token = "";
                Save();
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Lists each signed-in profile's recent receipts newest first, with preservation and
    /// extraction states from the last server check.
    /// </summary>
    private void ActivityView()
    {
        body.Children.Add(Text(T("최근 활동", "Recent activity"), 30, true));
        body.Children.Add(Text(T("서버 접수·원본 보존·본문 추출을 구분합니다. 마지막 서버 확인 시점의 상태입니다.", "Receipt, original preservation and text extraction are separate. Status reflects the last server check.")));
        foreach (var profile in state.Profiles.Where(p => !p.SignedOut))
            foreach (var recent in (profile.Context?.Recent ?? []).OrderByDescending(r => r.Received))
            {
                var folder = profile.Folders.FirstOrDefault(f => f.Binding == recent.Binding);
                var row = Card(recent.Path, (folder?.Label ?? T("등록 폴더", "Registered folder")) + " → " + GrantLabel(profile) + " → " + profile.Project);
                row.Children.Add(Text(recent.Received.ToLocalTime().ToString("g") + " · "
                    + (recent.Preserved ? T("원본 보존됨", "Original preserved") : T("원본 보존 대기", "Preservation pending")) + " · "
                    + (recent.Extraction == "ready" ? T("본문 추출 완료", "Text extracted")
                    : recent.Extraction == "failed" ? T("본문 추출 확인 필요", "Extraction needs attention") : T("본문 추출 대기/미지원", "Extraction pending/unavailable"))));
            }
        if (!state.Profiles.Any(p => !p.SignedOut && p.Context?.Recent.Count > 0))
            Card(T("아직 표시할 접수 이력이 없습니다", "No receipt history to display yet"), T("폴더 연결 후 내 폴더에서 지금 확인을 선택하세요.", "Connect a folder, then choose Check now in My folders."));
    }
}
