/*
 * Builds the window's main screens and the upload cycle: control factories, navigation, the
 * browser pairing flow, the add-folder flow (Folders, then ChooseDestination, then PreviewFolder,
 * then StartFolder), unlinking, disconnecting and the Worker loop. Navigate cancels any pending
 * pairing and calls Render, which rebuilds the sidebar and draws the screen named by the screen
 * key. Worker runs every three seconds: it syncs folder watchers, retries pending sign-outs, runs
 * a tick and refreshes contexts. TickNow takes the gate without waiting, visits each usable
 * profile by switching the active profile and shared token, and restores the starting profile at
 * the end; Error and SetStatus write the status line.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Text.Json;
using System.IO;
using System.Net.Http;

namespace LordeRix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Any language value other than "en" shows the Korean text.
    /// </summary>
    private string T(string ko, string en) => state.Language == "en" ? en : ko;
    private StackPanel BrandHeading(double size)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        row.Children.Add(new System.Windows.Controls.Image { Source = BrandIcon.Window(), Width = size + 6, Height = size + 6, Margin = new Thickness(0, 0, 10, 0) });
        var title = Text("BELVINIX", size, true); title.Margin = new Thickness(0); title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(title);
        return row;
    }

    private TextBlock Text(string text, double size = 14, bool bold = false) => new()
    { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
      TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// quiet gives the light secondary look; the label doubles as the automation name so screen
    /// readers announce it. Async lambdas passed as the action run unawaited.
    /// </summary>
    private Button Button(string label, Action action, bool quiet = false)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
        if (quiet) { button.Background = new SolidColorBrush(Color.FromRgb(226, 238, 237)); button.Foreground = teal; }
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The border is added to body at once and the inner stack returned, so cards appear in the
    /// order Card is called, and controls added to the result land inside that card.
    /// </summary>
    private StackPanel Card(string title, string description = "")
    {
        var stack = new StackPanel();
        var card = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(14), BorderBrush = new SolidColorBrush(Color.FromRgb(222, 232, 234)), BorderThickness = new Thickness(1), Padding = new Thickness(22), Margin = new Thickness(0, 0, 0, 15), Child = stack };
        body.Children.Add(card);
        if (title != "") stack.Children.Add(Text(title, 19, true));
        if (description != "") { var t = Text(description); t.Foreground = muted; stack.Children.Add(t); }
        return stack;
    }

    /// <summary>
    /// IsChecked is set before the handlers are attached, so the starting value does not call
    /// changed.
    /// </summary>
    private CheckBox Check(StackPanel panel, string label, bool value, Action<bool> changed)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            IsChecked = value, Margin = new Thickness(0, 5, 0, 5), MinHeight = 44,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Any navigation cancels a pending browser sign-in, so leaving the screen during pairing ends
    /// Connect with the pair_expired status.
    /// </summary>
    private void Navigate(string page) { pairing?.Cancel(); screen = page; Render(); }
    private void Save() { if (!preview) vault.Save(state); }

    /// <summary>
    /// Rebuilds the sidebar and the body for the current screen key; an unknown key draws the
    /// dashboard.
    /// </summary>
    private void Render()
    {
        body.Children.Clear(); nav.Children.Clear();
        (string Id, string Label)[] rows =
        [
            ("status", T("내 폴더", "My folders")),
            ("activity", T("최근 활동", "Recent activity")),
            ("account", T("계정", "Account")),
            ("settings", T("설정", "Settings")),
            ("help", T("도움말", "Help")),
        ];
        foreach (var row in rows)
        {
            var displayed = row.Id == "welcome" ? T("시작하기", "Get started") : row.Label;
            // The current screen's entry keeps the full style while the others are drawn quiet.
            var item = Button(displayed, () => Navigate(row.Id), row.Id != screen);
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            nav.Children.Add(item);
        }
        nav.Children.Add(Text(StatusReport.Version + " · " + (VerifiedUpdates.PublisherSha256.Length == 0 ? T("서명 없는 검증판", "Unsigned preview") : T("게시자 검증 업데이트", "Publisher-verified updates")), 11));
        // The hint and update button are kept in fields so the update and heartbeat loops can
        // change them without a full render.
        upgradeHint = Text(UpgradeMessage(), 11); nav.Children.Add(upgradeHint);
        upgradeButton = Button(T("업데이트 ↗", "Update ↗"), () => _ = CheckUpdate(), true); nav.Children.Add(upgradeButton);
        nav.Children.Add(Button(state.Language == "en" ? "한국어" : "English", () => { state.Language = state.Language == "en" ? "ko" : "en"; Save(); Render(); }, true));
        subtitle.Text = state.Project == "" ? T("내 연구 폴더에서 프로젝트까지", "From your research folder to your project") : "BELVINIX  /  " + state.Project;
        UpdateAccountHeader();
        if (screen == "welcome") Welcome();
        else if (screen == "projects") Projects();
        else if (screen == "folders") Folders();
        else if (screen == "target") ChooseDestination();
        else if (screen == "preview") PreviewFolder();
        else if (screen == "settings") Settings();
        else if (screen == "account") AccountView();
        else if (screen == "activity") ActivityView();
        else if (screen == "detail") FolderDetails();
        else if (screen == "help") Help(); else Dashboard();
        // Redraws the remembered status; SetStatus ignores "error", so a message written by Error
        // survives re-renders.
        SetStatus(statusKey);
    }

    private void Welcome()
    {
        body.Children.Add(Text(T("폴더에 넣으면,\nLUNA에서 이어집니다.", "Save to your folder.\nContinue in BELVINIX."), 34, true));
        body.Children.Add(Text(T("OneDrive도, 일반 PC 폴더도.\n선택한 프로젝트에 새 파일과 수정본을 안전하게 등록하세요.",
            "OneDrive or a local PC folder.\nAdd new files and revisions to your chosen project."), 16));
        var card = Card(T("폴더 연결은 세 단계면 됩니다", "Three steps to get connected"));
        card.Children.Add(Text(T("01  OneDrive 또는 PC 폴더 선택\n02  등록할 프로젝트 선택\n03  범위 확인 후 자동 반영 시작",
            "01  Choose a OneDrive or local folder\n02  Choose a destination project\n03  Review the scope and start"), 15));
        card.Children.Add(Button(T("폴더 연결 시작 →", "Connect a folder →"), () => Navigate("folders"), false));
        Card(T("PC → BELVINIX, 원본은 그대로", "PC → BELVINIX, originals preserved"), T("PC에서 삭제해도 BELVINIX 자료·버전은 보존합니다. 자동 AI 분석은 실행하지 않습니다. Microsoft Entra 앱 등록은 필요하지 않습니다.",
            "Deleting a local file preserves BELVINIX materials and versions. No automatic AI analysis. No Microsoft Entra app registration required."));
    }

    /// <summary>
    /// Signs in through the browser: sends the hash of a fresh secret with this PC's name, checks
    /// the returned verification URL, opens it, then polls for the claim every five seconds. Once
    /// claimed, the result is merged into state under the gate according to purpose ("account",
    /// "signin", "connect", "replace" or another value such as "renew"), saved, and the user is
    /// sent to the next screen. The wait ends after 115 polls, on the 10-minute token, or when the
    /// user navigates away.
    /// </summary>
    private async Task Connect(StackPanel panel, string purpose = "account", string[]? devices = null, string? expectedAccount = null)
    {
        if (preview) return;
        // A new pairing cancels any earlier one, so only one browser sign-in is awaited at a time.
        pairing?.Cancel(); pairing = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var ct = pairing.Token;
        try
        {
            // 32 random bytes as unpadded base64url give a 43-character secret; only its hash is
            // sent now, and the secret itself only with each claim.
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            using var pairApi = new Api();
            var verifier = Source.Hash(Encoding.UTF8.GetBytes(secret));
            // An explicit expected account wins even when empty, so "" from the add-account button
            // means a new account; with null it falls back to the first stored account, then to
            // the first profile's context.
            var accountId = expectedAccount ?? state.Accounts.FirstOrDefault()?.Id ?? state.Profiles.FirstOrDefault(p => p.Context is not null)?.Context?.AccountId ?? "";
            var account = state.Accounts.FirstOrDefault(a => a.Id == accountId);
            // Without explicit devices, the account purpose sends the devices of that account's
            // profiles and other purposes send every profile's device, with empties and duplicates
            // removed.
            var pairingDevices = devices ?? state.Profiles.Where(p => purpose != "account" || p.Context?.AccountId == accountId)
                .Select(p => p.Device).Where(id => id != "").Distinct().ToArray();
            // The "connect" purpose sends only the challenge and name; the default branch covers
            // other purposes by sending the current profile's device.
            object pairOptions = purpose switch
            {
                "account" => new { challenge = verifier, name = Environment.MachineName, purpose,
                    devices = pairingDevices, account = account?.Session ?? "" },
                "signin" => new { challenge = verifier, name = Environment.MachineName, purpose, devices = pairingDevices },
                "connect" => new { challenge = verifier, name = Environment.MachineName },
                "replace" => new { challenge = verifier, name = Environment.MachineName, purpose },
                _ => new { challenge = verifier, name = Environment.MachineName, purpose, device = state.Device },
            };
            var start = await pairApi.Call("pair", pairOptions, ct);
            var verificationUrl = start.GetProperty("verification_url").GetString() ?? "";
            var url = new Uri(verificationUrl);
            // Only a URL with the fixed portal origin and this exact path is opened; anything else
            // raises InvalidDataException, reported through Error before a browser starts.
            if (url.GetLeftPart(UriPartial.Authority) != "https://research-portal.example"
                || url.AbsolutePath != "/workspace/folder-sync/connect/") throw new InvalidDataException();
            // The code is shown so the user can compare it with the one in the browser.
            panel.Children.Add(Text(T("브라우저의 코드가 같은지 확인하세요: ", "Check this code in your browser: ") + start.GetProperty("code").GetString(), 22, true));
            panel.Children.Add(Text(purpose == "account"
                ? T("브라우저에서 계정만 연결하세요. 프로젝트는 폴더 추가에서 선택합니다.", "Connect only your account in the browser. Choose a project when adding a folder.")
                : T("평소 사용하는 브라우저에서 로그인하고 프로젝트를 허용하세요. 완료되면 이 창으로 돌아오세요.",
                    "Sign in and approve a project in your usual browser, then return here.")));
            Open(verificationUrl);
            SetStatus("pairing");
            // 115 polls five seconds apart last about 575 seconds, just within the 10-minute
            // pairing token.
            for (var attempt = 0; attempt < 115; attempt++)
            {
                await Task.Delay(5000, ct);
                var claim = await pairApi.Call("claim", new { ticket = start.GetProperty("ticket").GetString(), secret }, ct);
                // Any claim answer without a "pending" property counts as finished.
                if (!claim.TryGetProperty("pending", out _))
                {
                    await gate.WaitAsync(ct);
                    try
                    {
                        state.StoreCurrent();
                        if (purpose == "account")
                        {
                            var returnedId = claim.GetProperty("account").GetProperty("id").GetString();
                            // Adding a new account that is already signed in here: the token just
                            // issued is disconnected at once and nothing is stored.
                            if (accountId == "" && state.Accounts.Any(a => a.Id == returnedId && !a.SignedOut && !a.NeedsReconnect))
                            {
                                using var compensation = new Api { Token = claim.GetProperty("token").GetString() ?? "" };
                                await compensation.Call("account_disconnect", new { }, ct);
                            }
                            else
                            {
                                // The active profile is remembered and selected again after the
                                // merge if it still exists; if every profile had been signed out,
                                // the pause setting from before sign-out comes back.
                                var selected = state.ActiveProfile;
                                var wasSignedOut = state.Profiles.Count > 0 && state.Profiles.All(p => p.SignedOut);
                                state.AcceptAccount(claim, accountId);
                                if (state.Profiles.Any(p => p.Id == selected)) state.SelectProfile(selected);
                                if (wasSignedOut) state.Paused = state.PausedBeforeSignOut;
                            }
                        }
                        else if (purpose == "signin")
                        {
                            var selected = state.ActiveProfile;
                            // All is true on an empty profile list, so here the saved pause
                            // setting is also restored when there are no profiles, unlike the
                            // account branch.
                            var wasSignedOut = state.Profiles.All(p => p.SignedOut);
                            state.AcceptSignin(claim);
                            if (state.Profiles.Any(p => p.Id == selected)) state.SelectProfile(selected);
                            if (wasSignedOut) state.Paused = state.PausedBeforeSignOut;
                        }
                        else
                        {
                            // For "connect", a profile already bound to the claimed project means
                            // the new token is disconnected at once and the existing profile is
                            // selected instead.
                            var duplicate = purpose == "connect"
                                ? state.Profiles.FirstOrDefault(p => p.ProjectId != "" && p.ProjectId == claim.GetProperty("project").GetString())
                                : null;
                            if (duplicate is not null)
                            {
                                using var compensation = new Api { Token = claim.GetProperty("token").GetString() ?? "" };
                                await compensation.Call("disconnect", new { }, ct);
                                state.SelectProfile(duplicate.Id);
                            }
                            else state.AcceptConnection(claim);
                        }
                        Save(); api.Token = state.Token;
                    }
                    finally { gate.Release(); }
                    // During the add-folder flow a connect or account sign-in returns to the
                    // destination step; otherwise the user lands on the account or status screen.
                    if ((purpose is "connect" or "account") && draft is not null) Navigate("target");
                    else Navigate(purpose == "account" ? "account" : "status");
                    _ = RefreshContexts(true);
                    return;
                }
            }
            // All polls used without a claim.
            SetStatus("pair_expired");
        }
        catch (OperationCanceledException) { SetStatus("pair_expired"); }
        catch (Exception error) { Error(error, true); }
    }

    /// <summary>
    /// Step one of adding a folder: lists locally configured OneDrive roots, each with a picker
    /// that starts there, plus a general folder picker.
    /// </summary>
    private void Folders()
    {
        body.Children.Add(Text(T("1 / 3  폴더 선택", "1 / 3  Choose a folder"), 29, true));
        var oneDrive = Card("OneDrive", T("기존 OneDrive 프로그램이 동기화하는 폴더를 찾습니다. 아래 위치는 PC의 설정이며, 계정·클라우드 최신성을 확인한 결과는 아닙니다.",
            "Find folders synced by the existing OneDrive app. These are local settings, not verified account identity or cloud freshness."));
        var roots = preview ? new List<string> { @"C:\Users\Researcher\OneDrive - University" } : Source.OneDriveRoots();
        foreach (var root in roots)
        {
            oneDrive.Children.Add(Text(root, 12));
            oneDrive.Children.Add(Button(T("이 위치에서 연구 폴더 선택", "Choose a research folder here"), () => Pick(root), false));
        }
        if (roots.Count == 0) oneDrive.Children.Add(Text(T("OneDrive 위치를 찾지 못했습니다. 탐색기에서 동기화된 폴더를 직접 선택하세요.", "No local OneDrive folder found. Choose a synced folder from File Explorer.")));
        var local = Card(T("일반 PC 폴더", "Local PC folder"), T("프로젝트 전용 폴더를 선택하세요. 사용자 홈 전체, 시스템 폴더, 네트워크 경로와 바로가기는 제외합니다.",
            "Choose a project folder. The entire user profile, system folders, network paths and shortcuts are excluded."));
        local.Children.Add(Button(T("폴더 찾아보기…", "Browse for a folder…"), () => Pick(null), false));
        Card(T("공유받은 OneDrive 폴더라면", "For a shared OneDrive folder"), T("OneDrive 웹에서 ‘내 파일에 바로 가기 추가’ 등 학교가 허용한 방법으로 PC에 동기화한 후, 실제 파일이 보이는 폴더를 선택하세요. .url 바로가기 파일만으로는 수집할 수 없습니다.",
            "Sync the shared folder to this PC using an allowed OneDrive method, then select the folder containing real files. A .url shortcut alone cannot be imported."));
    }

    /// <summary>
    /// Opens the folder dialog and validates the choice, rejecting any folder that equals, contains
    /// or lies inside an active folder of any profile. A previously unlinked folder with the same
    /// root is reused with its history and goes straight to the scope screen under its old profile;
    /// a new folder goes to the destination step.
    /// </summary>
    private void Pick(string? root)
    {
        if (preview) { draft = new FolderState { Root = @"C:\Research\Project", Label = "Research papers" }; Navigate("target"); return; }
        var dialog = new OpenFolderDialog { Title = T("LUNA에 등록할 연구 폴더", "Choose a research folder for BELVINIX"), Multiselect = false };
        if (root is not null) dialog.InitialDirectory = root;
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var path = Source.ValidateRoot(dialog.FolderName);
            // Comparisons ignore case and add a separator, so C:\R\A overlaps C:\R\A\B, but
            // C:\R\AB does not overlap C:\R\A.
            if (state.Profiles.SelectMany(p => p.Folders).Any(f => !f.Removed && (path.Equals(f.Root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(f.Root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || f.Root.StartsWith(path + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))) throw new IOException("overlapping_folder");
            var removed = state.Profiles.SelectMany(p => p.Folders).FirstOrDefault(f => f.Removed && path.Equals(f.Root, StringComparison.OrdinalIgnoreCase));
            // A reused folder is a deep copy, so its stored record is not touched until
            // StartFolder replaces it.
            draft = removed is null
                ? new FolderState { Root = path, Label = new DirectoryInfo(path).Name }
                : CopyFolder(removed);
            if (removed is not null) { draftProfileId = FolderOwner(removed)?.Id ?? ""; Navigate("preview"); }
            else Navigate("target");
        }
        catch (Exception error) { Error(error, true); }
    }

    /// <summary>
    /// Step three: shows the folder, its destination and option boxes that write into the draft
    /// copy, and a file review that scans without uploading. Start stays disabled until a complete
    /// scan and the consent box are both present; changing subfolders, online-only downloads or the
    /// metered option clears the review. Without a destination profile, outside preview, it falls
    /// back to the destination step.
    /// </summary>
    private void PreviewFolder()
    {
        draft ??= new FolderState { Root = @"C:\Research\Project", Label = "Research papers" };
        body.Children.Add(Text(T("3 / 3  연결 범위 확인", "3 / 3  Review connection scope"), 29, true));
        var profile = state.Profiles.FirstOrDefault(p => p.Id == draftProfileId);
        if (profile is null && !preview) { ChooseDestination(); return; }
        var card = Card(draft.Label, draft.Root);
        if (profile is not null) card.Children.Add(Text($"↓  {GrantLabel(profile)} → {profile.Project}\n{AccountLabel(profile)}", 17, true));
        var label = new TextBox { Text = draft.Label, MinHeight = 36, Padding = new Thickness(8), MaxLength = 100 }; card.Children.Add(label);
        Check(card, T("하위 폴더도 포함", "Include subfolders"), draft.Subfolders, v => draft.Subfolders = v);
        Check(card, T("온라인 전용 파일도 다운로드하여 등록 (최대 100 MB/파일)", "Download online-only files for intake (up to 100 MB/file)"), draft.CloudDownload, v => draft.CloudDownload = v);
        Check(card, T("요금제·로밍·연결 비용을 알 수 없을 때 대기", "Wait on metered, roaming or unknown-cost connections"), draft.MeteredPause, v => draft.MeteredPause = v);
        // This box changes state.Startup directly; Windows start-up registration itself is applied
        // only when StartFolder succeeds.
        Check(card, T("Windows 로그인 후 자동 실행", "Start automatically after Windows sign-in"), state.Startup, v => state.Startup = v);
        var summary = Text(T("‘파일 확인’을 눌러 최초 등록 범위를 확인하세요.", "Select Review files to see the initial intake scope.")); card.Children.Add(summary);
        var list = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, MaxHeight = 100 }; card.Children.Add(list);
        var reviewed = false;
        if (draft.Removed) card.Children.Add(Text(T("같은 폴더의 기존 연결과 자료 이력을 이어 사용합니다. 범위를 다시 확인하고 동의해 주세요.", "Reconnect this folder using its existing connection and material history. Review the scope and approve again."), 12));
        var consent = false;
        // The label box is read when Start is clicked, so edits made after review are used.
        var start = Button(draft.Removed ? T("이 폴더 다시 연결", "Reconnect this folder") : T("이 범위로 자동 등록 시작", "Start automatic intake for this scope"), () => _ = StartFolder(label.Text)); start.IsEnabled = false;
        card.Children.Add(Button(T("파일 확인 (업로드하지 않음)", "Review files (no upload)"), async () =>
        {
            if (preview) { reviewed = true; summary.Text = "24 files · 18.2 MB · 3 online-only"; list.Text = "papers/review.pdf\nnotes/meeting.md\ndata/results.csv"; }
            else try { var scan = await Task.Run(() => Source.Inspect(draft, lifetime.Token));
                reviewed = scan.Complete;
                // With downloads off, online-only files wait: 24 files with 3 online-only give 21
                // ready and 3 waiting, while with downloads on all 24 are ready.
                var onlineWaiting = draft.CloudDownload ? 0 : scan.OnlineFiles;
                // Size is bytes divided by 1,048,576 with one decimal, and only the first five
                // relative paths are listed.
                summary.Text = $"{scan.TotalFiles}{T("개 지원 파일 · ", " supported files · ")}{scan.TotalBytes / 1048576.0:0.0} MB · {scan.TotalFiles - onlineWaiting}{T("개 등록 가능 · ", " ready for intake · ")}{onlineWaiting}{T("개 온라인 파일 대기 · 제외 예시 ", " online-only waiting · excluded examples ")}{scan.ExcludedFiles}{(scan.Complete ? "" : T(" · 전체 확인 실패, 시작할 수 없습니다", " · incomplete scan; cannot start"))}"; list.Text = string.Join("\n", scan.Files.Take(5).Select(file => file.Relative)); }
            catch (Exception error) { Error(error, true); }
            // A scan that throws or comes back incomplete leaves reviewed false, keeping Start
            // disabled.
            start.IsEnabled = reviewed && consent;
        }, true));
        Check(card, T("선택한 프로젝트 참여자에게 등록 자료가 제공될 수 있음을 확인했고, 위 폴더의 새 파일·수정본 자동 등록에 동의합니다.",
            "I understand that project participants may access registered materials and approve automatic intake of new files and revisions from this folder."), false, v => { consent = v; start.IsEnabled = reviewed && consent; });
        // Only the first three check boxes (subfolders, online-only downloads, metered) are
        // hooked, so the start-up and consent boxes do not clear the review.
        foreach (var checkBox in card.Children.OfType<CheckBox>().Take(3)) checkBox.Click += (_, _) =>
        {
            reviewed = false; start.IsEnabled = false;
        };
        card.Children.Add(start);
        card.Children.Add(Button(T("다른 폴더 선택", "Choose another folder"), () => Navigate("folders"), true));
        body.Children.Add(Text(T("서버 접수 → 비공개 원본 보존 → 본문 추출 순서로 처리됩니다. AI 분석은 별도 요청입니다. 하루 최대 1 GB/사용자, 파일당 100 MB, 폴더당 최대 10,000개를 지원합니다.",
            "Processing: server receipt → private original preservation → text extraction. AI analysis requires a separate request. Limits: 1 GB/user/day, 100 MB/file, 10,000 files/folder."), 12));
    }

    /// <summary>
    /// Turns the reviewed draft into a live folder under the gate: checks the label and the
    /// destination profile, selects that profile, then binds a new folder or configures or restores
    /// an existing binding on the server. A shared source collected elsewhere keeps its standby
    /// binding without a server call. Afterwards it imports the manifest when required, clears the
    /// unlink flags, and inserts or replaces the folder by RootKey while keeping earlier file
    /// history.
    /// </summary>
    private async Task StartFolder(string label)
    {
        if (preview) return;
        var selected = draft;
        // Cancels the running upload pass first so the gate frees up sooner.
        cycle?.Cancel();
        await gate.WaitAsync();
        try
        {
            // An empty label or one with '/', '\' or ':' (such as "a:b") is rejected before
            // anything changes.
            if (selected is null || string.IsNullOrWhiteSpace(label) || label.IndexOfAny(['/', '\\', ':']) >= 0) throw new IOException("invalid_label");
            var target = state.Profiles.FirstOrDefault(p => p.Id == draftProfileId);
            if (target is null || target.SignedOut || target.NeedsReconnect) throw new IOException("access_denied_or_expired");
            state.SelectProfile(target.Id);
            selected.Label = label.Trim(); api.Token = state.Token;
            JsonElement response;
            var policy = new
            {
                subfolders = selected.Subfolders,
                cloud_download = selected.CloudDownload,
                metered_pause = selected.MeteredPause,
            };
            // Reconnecting an unlinked folder first delivers pending unlinks, then reads the
            // binding's current server revision so restore sends the latest one; First throws if
            // the binding is no longer listed, which Error reports.
            if (selected.Removed)
            {
                selected.LocalPaused = false;
                await new Engine(state, vault, api).FlushRemovals(lifetime.Token);
                var restoreState = await api.Call("state", null, lifetime.Token);
                var restoreBinding = restoreState.GetProperty("bindings").EnumerateArray()
                    .First(b => b.GetProperty("id").GetString() == selected.Binding);
                selected.Revision = restoreBinding.GetProperty("revision").GetInt32();
            }
            if (selected.SourceId != "" && !selected.CollectorActive)
            {
                // A shared source whose collector is another PC cannot be restored from here.
                if (selected.Removed) throw new IOException("rejoin_source_required");
            }
            else
            {
                // An empty Binding means the folder was never bound, so it is bound by RootKey;
                // otherwise the stored revision and collector epoch go with restore or configure.
                response = selected.Binding == ""
                    ? await api.Call("bind", new { root_key = selected.RootKey, label = selected.Label, policy }, lifetime.Token)
                    : await api.Call(selected.Removed ? "restore" : "configure", new
                    {
                        binding = selected.Binding, revision = selected.Revision, collector_epoch = selected.CollectorEpoch,
                        label = selected.Label, policy,
                    }, lifetime.Token);
                selected.Binding = response.GetProperty("binding").GetString() ?? "";
                selected.Revision = response.GetProperty("revision").GetInt32();
            }
            if (selected.ManifestRequired) await FolderProtocol.Import(api, selected, lifetime.Token);
            selected.Removed = false;
            selected.RemovePending = false;
            selected.RemovalConflict = false;
            // Replacement matches by RootKey because the draft is a copy, not the stored object.
            var i = state.Folders.FindIndex(f => f.RootKey == selected.RootKey);
            if (i < 0) state.Folders.Add(selected);
            else
            {
                // Without a manifest import the draft's empty file list would drop earlier
                // history, so the stored one is kept, along with the larger sequence and the last
                // scan time.
                if (!selected.ManifestRequired && selected.Files.Count == 0) selected.Files = state.Folders[i].Files;
                selected.Sequence = Math.Max(selected.Sequence, state.Folders[i].Sequence);
                selected.LastScan = state.Folders[i].LastScan; state.Folders[i] = selected;
            }
            Save(); Startup.Set(state.Startup);
            // Only leaves the screen if the draft was not replaced while this ran.
            if (draft == selected) { draft = null; Navigate("status"); }
        }
        catch (Exception error) { Error(error, true); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Lists the active profile's folders with pause, settings, unlink and multi-PC actions, and
    /// the unlinked ones in a collapsed list with a reconnect button; in preview mode the list
    /// comes from fixed local entries.
    /// </summary>
    private void Overview()
    {
        body.Children.Add(Text(T("내 폴더 연결 현황", "Your connected folders"), 29, true));
        var card = Card(state.Project == "" ? T("아직 연결되지 않았습니다", "Not connected yet") : state.Project,
            T("PC가 켜져 있고 로그인되어 있을 때 약 2분 간격으로 확인합니다. 브라우저는 닫아도 됩니다.",
              "Checks about every 2 minutes while this PC is on and signed in. Your browser can be closed."));
        card.Children.Add(Button(T("＋ 폴더 추가", "＋ Add a folder"), () => Navigate("folders")));
        card.Children.Add(Button(T("다른 PC와 같은 자료 연결…", "Connect an existing source from another PC…"), () => _ = SharedSources(), true));
        card.Children.Add(Text(T("여러 폴더를 차례로 추가하고 각각 중지하거나 연결 해제할 수 있습니다.",
            "Add more folders at any time. Pause or unlink each folder separately."), 12));
        // Pausing cancels the running pass at once rather than waiting for it to end.
        card.Children.Add(Button(state.Paused ? T("자동 반영 재개", "Resume intake") : T("이 PC 일시 중지", "Pause this PC"), () => { state.Paused = !state.Paused; if (state.Paused) cycle?.Cancel(); Save(); Render(); }, true));
        card.Children.Add(Button(T("지금 확인", "Check now"), () => _ = TickNow(true), true));
        card.Children.Add(Button(T("BELVINIX 등록·보존 상태 보기 ↗", "View receipt and preservation in BELVINIX ↗"), () => Open("https://research-portal.example/workspace/folder-sync/"), true));
        IEnumerable<FolderState> allFolders = state.Folders;
        if (preview) allFolders = new[] {
            new FolderState { Label = "OneDrive · Research papers", Root = @"C:\Research\Papers", LastScan = DateTime.UtcNow, Files = [new FileState { Record = "example" }] },
            new FolderState { Label = "Local · Experiment results", Root = @"C:\Research\Results" },
            new FolderState { Label = "Previous reading folder", Root = @"C:\Research\Reading", Removed = true },
        };
        foreach (var folder in allFolders.Where(f => !f.Removed))
        {
            var folderCard = Card(folder.Label, folder.Root);
            // Only files carrying a server record count as receipts.
            folderCard.Children.Add(Text($"{folder.Files.Count(f => f.Record != "")}{T("개 서버 접수 이력 · 최근 확인 ", " server receipts · last scan ")}{folder.LastScan?.ToLocalTime().ToString("g") ?? "—"}"));
            if (folder.Root == "")
                folderCard.Children.Add(Button(T("이 PC의 폴더 위치 선택…", "Select this PC's folder location…"), () => LocateFolder(folder), true));
            if (folder.SourceId != "")
            {
                folderCard.Children.Add(Text(folder.CollectorActive ? T("현재 이 PC에서 수집", "Collecting on this PC")
                    : T("다른 PC에서 수집 · ", "Collecting on another PC · ") + folder.CollectorName, 12));
                if (!folder.CollectorActive)
                    folderCard.Children.Add(Button(T("이 PC로 수집 담당 바꾸기…", "Switch collection to this PC…"), () => TakeOver(folder), true));
            }
            else
                folderCard.Children.Add(Button(T("여러 PC에서 같은 자료로 연결…", "Make this source available to another PC…"), () => RegisterSource(folder), true));
            folderCard.Children.Add(Text(T("원본 보존·본문 추출 완료 여부는 LUNA에서 확인하세요. PC에서 없어진 파일도 LUNA에서 보존됩니다.",
                "Check BELVINIX for original preservation and extraction completion. Locally missing files remain in BELVINIX."), 12));
            if (folder.RemotePaused) folderCard.Children.Add(Text(T("LUNA에서 이 연결을 중지했습니다. 웹의 내 PC 연결에서 확인하세요.",
                "This connection is paused in BELVINIX. Check My PC connections on the website.")));
            folderCard.Children.Add(Button(folder.LocalPaused ? T("이 폴더 재개", "Resume folder") : T("이 폴더 중지", "Pause folder"),
                () => { folder.LocalPaused = !folder.LocalPaused; if (folder.LocalPaused) cycle?.Cancel(); Save(); Render(); }, true));
            folderCard.Children.Add(Button(T("폴더 설정 바꾸기…", "Change folder settings…"), () =>
            { draftProfileId = FolderOwner(folder)?.Id ?? ""; draft = CopyFolder(folder); Navigate("preview"); }, true));
            folderCard.Children.Add(Button(T("이 폴더 연결 해제…", "Unlink this folder…"), () => RemoveFolder(folder), true));
        }
        var removed = allFolders.Where(f => f.Removed).ToArray();
        if (removed.Length != 0)
        {
            var stack = new StackPanel();
            body.Children.Add(new Expander { Header = T("해제한 폴더 · ", "Unlinked folders · ") + removed.Length, IsExpanded = preview, Content = stack, Margin = new Thickness(0, 12, 0, 12) });
            foreach (var folder in removed)
            {
                stack.Children.Add(Text(folder.Label + "\n" + folder.Root, 14, true));
                stack.Children.Add(Text(folder.RemovalConflict ? T("PC 전송 중지됨 · BELVINIX 상태가 변경되어 웹에서 해제 상태를 확인하세요.",
                    "PC uploads stopped · state changed in BELVINIX; check unlink status on the website.")
                    : folder.RemovePending ? T("PC 전송 중지됨 · 서버에 연결 해제 전달 대기", "PC uploads stopped · waiting to deliver unlink request")
                    : T("연결 해제됨 · 원본과 등록 이력 보존", "Unlinked · originals and registration history preserved"), 12));
                // An unlinked shared source is rejoined through JoinSource; any other folder goes
                // back to the scope screen as an unpaused copy.
                stack.Children.Add(Button(T("다시 연결…", "Reconnect…"), () => { if (folder.SourceId != "") JoinSource(folder.SourceId); else { draft = CopyFolder(folder); draft.LocalPaused = false; Navigate("preview"); } }, true));
            }
        }
    }

    /// <summary>
    /// A JSON round trip makes a deep copy, so edits on the scope screen do not touch the stored
    /// folder; only properties that System.Text.Json serializes carry over.
    /// </summary>
    private static FolderState CopyFolder(FolderState folder) =>
        JsonSerializer.Deserialize<FolderState>(JsonSerializer.Serialize(folder))!;

    /// <summary>
    /// After confirmation, marks the folder unlinked and pending locally and saves before any
    /// network call, so the unlink holds even offline; then, under the gate, selects the owning
    /// profile and delivers pending unlinks. A failure is reported and the pending flag stays for a
    /// later delivery.
    /// </summary>
    private async Task RemoveFolder(FolderState folder)
    {
        if (preview) return;
        if (MessageBox.Show(this, folder.Label + "\n" + folder.Root + "\n\n" +
            T("이 폴더의 추가 업로드 연결만 해제할까요? PC 파일과 BELVINIX 자료·버전은 보존됩니다.",
              "Unlink this folder from future uploads? PC files and BELVINIX materials and versions are preserved."),
            "BELVINIX", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        folder.Removed = true; folder.RemovePending = true;
        // The revision at unlink time is kept with the request.
        folder.RemovalRevision = folder.Revision; folder.RemovalConflict = false;
        cycle?.Cancel();
        Save(); Render();
        await gate.WaitAsync();
        try
        {
            SelectFolderOwner(folder);
            await new Engine(state, vault, api).FlushRemovals(lifetime.Token);
            if (screen == "status") Render();
        }
        catch (Exception error) { Error(error, true); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Settings screen: account links, device replacement, health check, start-up and update
    /// options; the start-up box applies to Windows right away here, unlike on the scope screen.
    /// </summary>
    private void Settings()
    {
        body.Children.Add(Text(T("편하게, 내 방식대로", "Make it work for you"), 29, true));
        var card = Card(T("실행과 연결", "Startup and connection"));
        card.Children.Add(Button(T("계정·로그인 관리", "Account and sign-in"), () => Navigate("account"), true));
        card.Children.Add(Button(T("이전 PC의 자료 연결 이어받기 →", "Replace a previous PC connection →"), () => _ = Connect(card, "replace"), true));
        card.Children.Add(Button(T("연결 상태 점검", "Check connection health"), () => _ = Diagnose(), true));
        if (state.Expires != "") card.Children.Add(Text(T("연결 유효기간: ", "Connection expires: ") + (DateTimeOffset.TryParse(state.Expires, out var expires) ? expires.ToLocalTime().ToString("g") : state.Expires), 12));
        Check(card, T("Windows 로그인 후 자동 실행", "Start after Windows sign-in"), state.Startup, v => { state.Startup = v; if (!preview) Startup.Set(v); Save(); });
        card.Children.Add(Text(T("창을 닫으면 트레이에서 계속 실행합니다. 완전히 종료하려면 아래 버튼 또는 트레이 메뉴를 사용하세요. 로그아웃·종료·절전 중에는 수집하지 않습니다.",
            "Closing the window keeps the app in the tray. Use Quit below or in the tray to exit. No collection while signed out, shut down or asleep.")));
        card.Children.Add(Button(T("프로그램 완전히 종료", "Quit the app"), Quit, true));
        card.Children.Add(Button(T("다운로드·새 버전 확인 ↗", "Downloads and new versions ↗"), () => Open("https://research-portal.example/workspace/folder-sync/"), true));
        Check(card, T("검증된 새 버전 자동 설치", "Automatically install verified updates"), state.AutomaticUpdates, value => { state.AutomaticUpdates = value; Save(); });
        card.Children.Add(Text(T("업데이트 상태: ", "Update status: ") + UpdateLabel() + " " + state.UpdateVersion));
        card.Children.Add(Button(T("업데이트 확인·설치", "Check and install updates"), () => _ = CheckUpdate(), true));
        card.Children.Add(Button(T("설치파일 다운로드 ↗", "Download installer ↗"), () => Open(DownloadUrl()), true));
        Card(T("검증판 업데이트", "Preview updates"), T("현재 버전은 자동으로 설치파일을 실행하지 않습니다. 새 버전은 LUNA에서 직접 내려받습니다. 게시자 서명 준비 후 서명 검증을 포함한 자동 업데이트를 검토합니다.",
            "This preview never executes downloaded installers automatically. Download new versions from BELVINIX. Verified automatic updates will be considered after publisher signing is available."));
        Card(T("로그인과 폴더 연결", "Sign-in and folder connections"), T("계정 화면에서 로그아웃하거나 다시 로그인합니다. 개별 폴더는 내 폴더 → 상세 보기에서 연결 해제합니다. 기존 자료와 이력은 보존합니다.",
            "Sign out or sign in again from Account. Unlink an individual folder from My folders → Details. Existing materials and history remain."));
    }

    /// <summary>
    /// After confirmation, tells the server to disconnect the active profile and removes it
    /// locally; with no profile left, the vault is forgotten and start-up turned off, otherwise the
    /// project list is shown.
    /// </summary>
    private async Task Disconnect()
    {
        if (preview) return;
        if (MessageBox.Show(this, T("추가 등록을 중지하고 이 PC 연결을 해제할까요? 기존 자료는 보존합니다.", "Stop new intake and disconnect this PC? Existing materials are preserved."), "BELVINIX", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        cycle?.Cancel(); await gate.WaitAsync();
        try
        {
            if (state.Token != "")
                try { await api.Call("disconnect", new { }, lifetime.Token); }
                catch (ApiError error) when (error.Status is 401 or 403) { }
            state.RemoveCurrent(); api.Token = state.Token;
            if (state.Profiles.Count == 0)
            {
                vault.Forget(); Startup.Set(false); state.Startup = false; Navigate("welcome");
            }
            else { Save(); Navigate("projects"); }
        }
        catch (Exception error) { Error(error, true); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Static help text with links that Open restricts to the portal origin.
    /// </summary>
    private void Help()
    {
        body.Children.Add(Text(T("막히면 여기부터 확인하세요", "Start here if you get stuck"), 29, true));
        var about = Card(T("다운로드·웹 연결 관리", "Download and web connection management"), T("과제·프로젝트의 외부자료 연결에서도 같은 폴더와 처리 상태를 확인하고 접수를 중지할 수 있습니다. 웹 재개는 PC의 전체·개별 일시중지를 해제하지 않습니다. iOS는 추후 개발 예정입니다.",
            "See the same folders and processing states in grant or project connections and pause intake there. Web resume preserves PC-wide and folder pauses. iOS is planned for future development."));
        about.Children.Add(Button(T("설치·사용 도움말 열기 ↗", "Open installation and usage guide ↗"), () => Open("https://research-portal.example/workspace/help/folder-sync/"), true));
        about.Children.Add(Button(T("다운로드·새 버전 ↗", "Downloads and new versions ↗"), () => Open("https://research-portal.example/download/"), true));
        Card(T("폴더 추가·연결 해제·다시 연결", "Add, unlink and reconnect folders"), T("연결 현황의 ‘＋ 폴더 추가’로 폴더를 계속 추가하세요. 각 카드의 ‘이 폴더 연결 해제’는 추가 전송만 중지하며 PC 파일과 BELVINIX 자료는 보존합니다. 오프라인 해제는 저장 후 다음 연결 때 서버에 전달합니다. ‘해제한 폴더’에서 다시 연결하거나 같은 폴더를 선택하면 범위 확인 후 기존 자료 이력을 이어 사용합니다. PC 전체 재개로 해제한 폴더가 다시 연결되지는 않습니다.",
            "Use ＋ Add a folder in Overview at any time. Unlink this folder stops future uploads and preserves PC files and BELVINIX materials. Offline unlink requests are saved and delivered when connected. Reconnect under Unlinked folders, or select the same folder again, to review scope and continue its existing history. Resuming the PC does not reconnect unlinked folders."));
        Card("OneDrive", T("폴더가 보이지 않으면 공식 OneDrive 앱의 로그인·동기화를 먼저 확인하세요. 온라인 전용 파일은 기본적으로 대기합니다. 폴더 추가 화면에서 다운로드 허용을 직접 선택할 수 있습니다.",
            "If a folder is missing, check sign-in and sync in the official OneDrive app. Online-only files wait by default; allow downloading explicitly when adding a folder."));
        Card(T("전송이 멈춘 경우", "When intake waits"), T("인터넷·요금제 제한·LUNA의 일시 중지·프로젝트 권한·로그인 유효기간을 확인하세요. 만료/철회 시 재연결이 필요합니다. 연구실 보존소 미설정은 관리자에게 요청하세요. 키/실행파일/숨김폴더/시스템폴더는 제외됩니다.",
            "Check network costs, BELVINIX pause state, project rights and connection expiry. Expired or revoked access requires reconnecting. Ask an administrator if preservation storage is not set up. Keys, executables, hidden and system folders are excluded."));
        Card(T("중복·삭제·수정본", "Duplicates, deletion and revisions"), T("변경되지 않은 내용은 다시 등록하지 않습니다. 수정본은 새 버전으로 남습니다. PC 파일 삭제로 BELVINIX 자료를 삭제하지 않습니다. LUNA에서 삭제한 자료는 자동으로 복원하지 않습니다.",
            "Unchanged content is not registered again. Changes create new versions. Local deletions never delete BELVINIX materials. Materials removed in BELVINIX are not automatically restored."));
        Card(T("설치와 보안", "Installation and security"), T("0.7.0은 게시자 서명 없는 검증판입니다. Windows 또는 학교 정책이 차단할 수 있으며 정책을 우회하지 마세요. 연결 키와 폴더 설정은 현재 Windows 사용자에게 암호화됩니다. 비밀번호·인증서·토큰을 지원 문의에 첨부하지 마세요.",
            "0.7.0 is an unsigned preview. Windows or school policy may block installation; do not bypass policy. Connection keys and folder settings are encrypted for the current Windows user. Never attach passwords, certificates or tokens to support requests.")).Children.Add(Button(T("BELVINIX 도움말 ↗", "BELVINIX help ↗"), () => Open("https://research-portal.example/workspace/folder-sync/"), true));
    }

    /// <summary>
    /// Background loop: keeps folder watchers on the roots of active folders of signed-in profiles,
    /// then retries pending sign-outs, runs a background tick and refreshes contexts, sleeping
    /// three seconds between rounds. The steps are awaited in turn, so a long tick delays the next
    /// round.
    /// </summary>
    private async Task Worker()
    {
        while (!lifetime.IsCancellationRequested)
        {
            var watched = state.Profiles.Where(p => !p.SignedOut).SelectMany(p => p.Folders).Where(f => !f.Removed).ToArray();
            // Retain keeps only these roots, so watchers of removed folders or signed-out profiles
            // are dropped before Ensure adds any new ones.
            FolderWatch.Retain(watched.Select(f => f.Root));
            foreach (var folder in watched) FolderWatch.Ensure(folder.Root);
            await FlushSignOuts();
            await TickNow(false);
            await RefreshContexts();
            try { await Task.Delay(TimeSpan.FromSeconds(3), lifetime.Token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs one upload pass over all usable profiles, or with force only over the profile active at
    /// start. It returns at once if the gate is held, so passes never queue. Each profile is
    /// selected in turn, given to an Engine, and its retry schedule and failure count updated from
    /// the outcome; the starting profile is selected again at the end.
    /// </summary>
    private async Task TickNow(bool force = true)
    {
        if (preview || !await gate.WaitAsync(0)) return;
        try
        {
            // Linked to lifetime so pause, unlink or sign-out can cancel just this pass through
            // cycle.
            cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            state.StoreCurrent();
            var startedProfile = state.ActiveProfile;
            try
            {
                foreach (var profile in state.Profiles.ToArray())
                {
                    if (profile.SignedOut || profile.Token == "" || (force && profile.Id != startedProfile)) continue;
                    if (profile.NeedsReconnect) continue;
                    // Local changes only count while the profile has no failures.
                    var localWork = profile.Failures == 0 && profile.Folders.Any(folder => FolderWatch.Dirty(folder.Root));
                    // A manual check clears failures after localWork was computed, so a failing
                    // profile with dirty folders still runs a full pass.
                    if (force) profile.Failures = 0;
                    // A background pass with no local changes only checks status when the profile
                    // has 8 or more failures or is not yet due: with 0 failures and NextAttempt
                    // one minute away, it is status-only.
                    var statusOnly = !force && !localWork && (profile.Failures >= 8 || profile.NextAttempt > DateTime.UtcNow);
                    // Status-only visits are throttled to one per profile every two minutes.
                    if (statusOnly && nextManagementCheck.GetValueOrDefault(profile.Id) > DateTime.UtcNow) continue;
                    nextManagementCheck[profile.Id] = DateTime.UtcNow.AddMinutes(2);
                    state.SelectProfile(profile.Id); api.Token = state.Token;
                    profile.LastAttempt = DateTime.UtcNow;
                    try
                    {
                        // After 8 failures the engine may not request scans.
                        var engine = new Engine(state, vault, api)
                        {
                            AllowScanRequests = profile.Failures < 8,
                            Status = key => { profile.LastStatus = key;
                                // Only the profile active at the start updates the visible status,
                                // posted to the UI thread.
                                if (profile.Id == startedProfile) Dispatcher.BeginInvoke(() => SetStatus(key)); },
                        };
                        await engine.Tick(cycle.Token, statusOnly);
                        // A full pass, or a status-only pass that did work, counts as success and
                        // resets the failure count.
                        if (!statusOnly || engine.DidWork)
                        {
                            profile.Failures = 0; profile.LastSuccess = DateTime.UtcNow;
                            // Queued, unpaused folders are retried after 2 seconds; otherwise it
                            // is 30 seconds while preservation copies are pending and 2 minutes
                            // when idle.
                            profile.NextAttempt = state.Paused
                                || !profile.Folders.Any(folder => folder.Phase == "queued" && !folder.LocalPaused && !folder.RemotePaused)
                                ? profile.Folders.Any(folder => folder.PreservationCopies > 0)
                                    ? DateTime.UtcNow.AddSeconds(30) : DateTime.UtcNow.AddMinutes(2)
                                : DateTime.UtcNow.AddSeconds(2);
                        }
                    }
                    catch (ApiError error) when (error.Code == "connector_update_required")
                    {
                        // An update requirement waits an hour and does not count as a failure.
                        profile.LastStatus = error.Code; profile.NextAttempt = DateTime.UtcNow.AddHours(1);
                        if (profile.Id == startedProfile) Error(error, false);
                    }
                    catch (ApiError error)
                    {
                        profile.Failures++;
                        foreach (var each in profile.Folders)
                        {
                            // At 8 failures every folder of the profile moves to review_required
                            // instead of retry_wait.
                            each.Phase = profile.Failures >= 8 ? "review_required" : "retry_wait";
                            each.LastError = error.Status is 401 or 403 ? "auth" : error.Code == "daily_upload_limit" ? "quota" : "configuration";
                        }
                        profile.LastStatus = error.Code;
                        profile.NeedsReconnect = error.Status is 401 or 403;
                        // The daily limit waits until two minutes past the next UTC midnight;
                        // other errors back off min(30, 2^failures) minutes, so 1 failure waits 2,
                        // 3 wait 8 and 5 or more wait 30.
                        profile.NextAttempt = error.Code == "daily_upload_limit"
                            ? DateTime.UtcNow.Date.AddDays(1).AddMinutes(2)
                            : DateTime.UtcNow.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(profile.Failures, 8))));
                        if (profile.Id == startedProfile) Error(error, false);
                    }
                    catch (IOException error) when (error.Message == "snapshot_capacity_wait")
                    {
                        // Waiting for snapshot space retries in 30 seconds without counting a
                        // failure.
                        profile.LastStatus = "preservation_wait";
                        profile.NextAttempt = DateTime.UtcNow.AddSeconds(30);
                        foreach (var each in profile.Folders) each.Phase = "preservation_wait";
                        if (profile.Id == startedProfile) SetStatus("preservation_wait");
                    }
                    catch (IOException error)
                    {
                        profile.Failures++;
                        foreach (var each in profile.Folders)
                        {
                            each.Phase = profile.Failures >= 8 ? "review_required" : "retry_wait";
                            // The queue_capacity branch can only match queue_capacity_wait here,
                            // because snapshot_capacity_wait is caught above.
                            each.LastError = error.Message is "queue_capacity_wait" or "snapshot_capacity_wait" ? "queue_capacity" : "busy";
                        }
                        profile.LastStatus = "file_busy";
                        profile.NextAttempt = DateTime.UtcNow.AddMinutes(2);
                        if (profile.Id == startedProfile) Error(error, false);
                    }
                    catch (HttpRequestException error)
                    {
                        profile.Failures++;
                        foreach (var each in profile.Folders)
                        {
                            each.Phase = profile.Failures >= 8 ? "review_required" : "retry_wait"; each.LastError = "network";
                        }
                        profile.LastStatus = "network_wait";
                        profile.NextAttempt = DateTime.UtcNow.AddMinutes(2);
                        if (profile.Id == startedProfile) Error(error, false);
                    }
                    finally { Save(); }
                }
            }
            finally
            {
                // The starting profile is selected again only if it still exists.
                if (state.Profiles.Any(p => p.Id == startedProfile)) { state.SelectProfile(startedProfile); api.Token = state.Token; Save(); }
            }
            if (screen == "status") Render();
        }
        catch (OperationCanceledException) { }
        catch (ApiError error) { if (error.Status is 401 or 403) { state.Paused = true; Save(); } Error(error); }
        catch (Exception error) { Error(error); }
        finally { cycle?.Dispose(); cycle = null; gate.Release(); }
    }

    /// <summary>
    /// Shows a localized message for an error and, when counted, grows the shared failure count:
    /// the fourth counted error gives a 16-minute delay and the fifth a capped 30. The eighth
    /// pauses the PC. The daily limit sets the delay to two minutes past the next UTC midnight.
    /// ApiError supplies its code and IOException its message; other errors use the network wording
    /// through the default branch.
    /// </summary>
    private void Error(Exception e, bool countFailure = true)
    {
        if (countFailure) { failures = Math.Min(8, failures + 1); retryDelay = TimeSpan.FromMinutes(Math.Min(30, Math.Pow(2, failures))); }
        if (countFailure && failures >= 8) { state.Paused = true; Save(); }
        if (e is ApiError quota && quota.Code == "daily_upload_limit") retryDelay = DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow + TimeSpan.FromMinutes(2);
        var code = e is ApiError apiError ? apiError.Code : e is IOException ? e.Message : "network_wait";
        var message = code switch
        {
            "connector_update_required" => T("업데이트가 필요하여 새 파일 동기화가 대기 중입니다. 앱의 업데이트 버튼을 누르세요. 기존 파일·연결·일시중지는 유지됩니다.",
                "New uploads are waiting for an update. Use the update button. Existing files, connections and pause settings are retained."),
            "preservation_setup_required" => T("연구실의 비공개 원본 보존소 설정이 필요합니다. 관리자에게 요청한 뒤 다시 시작하세요.",
                "Private preservation storage needs setup. Ask a lab administrator, then try again."),
            "access_denied_or_expired" or "invalid_token" => T("연결이 만료되었거나 프로젝트 권한이 철회되었습니다. LUNA에서 확인 후 다시 연결하세요.", "Connection expired or project access was revoked. Check BELVINIX and reconnect."),
            "platform_removed_or_inaccessible" => T("LUNA에서 삭제되었거나 접근할 수 없는 자료가 있습니다. 자동 복원하지 않고 대기합니다. LUNA에서 확인하세요.",
                "A material was removed or is inaccessible in BELVINIX. It will not be restored automatically. Check BELVINIX."),
            "daily_upload_limit" => T("오늘의 1 GB 등록 한도에 도달했습니다. 파일을 보존하고 다음 날 이어 확인합니다.",
                "The 1 GB daily limit was reached. Files are preserved; intake can continue tomorrow."),
            "binding_paused" => T("LUNA에서 일시 중지한 폴더입니다. 웹의 내 PC 연결에서 재개하면 다음 주기에 이어 확인합니다.",
                "This folder is paused in BELVINIX. Resume it in My PC connections; the next cycle can continue."),
            "binding_changed" => T("폴더 설정이 바뀌었습니다. 잠시 후 현재 설정으로 다시 확인합니다. 설정 편집 중이었다면 연결 현황에서 다시 여세요.",
                "Folder settings changed. The next check uses the current settings. If editing, reopen settings from Overview."),
            "overlapping_folder" or "unsafe_root" or "linked_root" => T("시스템·사용자 홈 전체·네트워크·바로가기·중첩 폴더는 연결할 수 없습니다. 별도의 연구 폴더를 선택하세요.",
                "Choose a separate research folder, outside system, entire home, network, linked or overlapping locations."),
            _ => T("현재 확인을 마치지 못했습니다. 파일과 전송 위치를 보존했습니다. 인터넷·권한·폴더 상태를 확인하면 다음 주기에 이어 시도합니다.",
                "The check could not finish. Files and transfer progress are preserved. Check network, access and folder state; the next cycle can resume."),
        };
        // Setting the key to "error" keeps this message through later renders until SetStatus gets
        // another key.
        statusKey = "error";
        status.Text = message + (failures >= 8 ? T(" 반복 오류로 이 PC를 일시 중지했습니다. 확인 후 재개하세요.",
            " This PC was paused after repeated errors. Review and resume manually.") : "");
    }

    /// <summary>
    /// "error" is ignored so Render's redraw does not erase Error's text; any other key replaces
    /// it.
    /// </summary>
    private void SetStatus(string key)
    {
        if (key == "error") return;
        statusKey = key;
        status.Text = key switch
        {
            "preservation_wait" => T("◷ Drive 보존 확인·전송 사본 공간 대기 · 기존 원본은 보존합니다",
                "◷ Waiting for Drive confirmation and snapshot space · originals are retained"),
            "queued" => T("◷ 전송 대기 · 저장된 위치에서 계속 처리합니다",
                "◷ Queued · continuing from the saved position"),
            "scan_incomplete" => T("◷ 일부 파일 확인 필요 · 보존본을 삭제하지 않고 다시 검사합니다",
                "◷ Some files need review · preserved originals remain safe"),
            "uploading" => T("● 파일 전송 중 · 완료 영수증을 기다립니다", "● Uploading · awaiting receipt"),
            "received" => T("● 폴더 확인·서버 접수 완료 · 원본 보존 상태는 LUNA에서 확인하세요",
                "● Folder checked; server receipts complete · check preservation in BELVINIX"),
            "metered" => T("◷ 요금제·연결 비용 확인 대기 · 폴더 추가 설정에서 선택한 정책입니다",
                "◷ Waiting for an unmetered connection, as selected for this folder"),
            "cloud_wait" => T("◷ 온라인 전용 파일이 대기 중입니다. 연결 현황 → 폴더 설정 바꾸기에서 다운로드 허용을 선택하고 파일을 다시 확인하세요.", "◷ Online-only files are waiting. Open Overview → Change folder settings, allow downloading, and review files again."),
            "file_busy" => T("◷ 일부 파일 또는 폴더를 확인하지 못했습니다. 삭제로 판단하지 않고 다음 주기에 다시 확인합니다.",
                "◷ Some files or folders could not be checked. No deletion is inferred; retry next cycle."),
            "platform_removed" => T("LUNA에서 삭제·접근 종료된 파일의 추가 반영을 중지했습니다. 나머지 자료는 보존합니다.",
                "Intake stopped for files removed or inaccessible in BELVINIX. Other materials are preserved."),
            "pairing" => T("◷ 브라우저에서 프로젝트 연결 허용을 기다리고 있습니다",
                "◷ Waiting for project approval in your browser"),
            "remote_paused" => T("◷ LUNA에서 연결을 중지했습니다. 웹의 내 PC 연결에서 재개할 수 있습니다.",
                "◷ Connection paused in BELVINIX. Resume it in My PC connections on the website."),
            "pair_expired" => T("연결 요청이 종료되었습니다. 시작하기에서 다시 연결하세요.",
                "Pairing ended. Connect again from Get started."),
            "collector_standby" => T("다른 PC에서 이 자료를 수집합니다. 담당 PC를 바꾸려면 폴더 카드에서 직접 선택하세요.",
                "Another PC collects this source. Use the folder card to explicitly switch the collector."),
            "folder_required" => T("이 PC의 폴더 위치를 선택하고 범위를 확인하세요.",
                "Select this PC's folder location and review the scope."),
            _ => T("PC → BELVINIX · 접수·Drive 보존·요약 상태는 웹에서 확인하세요",
                "PC → BELVINIX · check intake, Drive preservation and summary status on the website"),
        };
    }

    /// <summary>
    /// Refuses any URL whose scheme and authority differ from the fixed portal origin by throwing
    /// InvalidOperationException; in preview mode nothing is opened.
    /// </summary>
    private void Open(string url)
    {
        if (preview) return;
        if (new Uri(url).GetLeftPart(UriPartial.Authority) != "https://research-portal.example") throw new InvalidOperationException();
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// quit is set first so Closing lets the window close; the lifetime token then ends all loops,
    /// and the tray icon is disposed so it leaves the notification area before the application
    /// shuts down.
    /// </summary>
    private void Quit()
    {
        if (preview) return;
        quit = true; lifetime.Cancel(); pairing?.Cancel(); trayWindow?.Close(); tray?.Dispose();
        FolderWatch.DisposeAll(); api.Dispose(); Close(); Application.Current.Shutdown();
    }
}

public record DestinationProject(string Id, string Name, string Grant)
{
    /// <summary>
    /// Drives both the combo box display and its text search.
    /// </summary>
    public override string ToString() => Name + " · " + Grant;
}
