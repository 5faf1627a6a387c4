/*
 * Builds the shared window state and the account, destination-project, update and diagnostics
 * screens, plus the constructor that lays out the sidebar, account header, scrolling body and
 * status line, wires the tray icon and starts three background loops. Every screen method appends
 * controls to the shared body panel, and Render clears that panel first, so no screen keeps
 * controls across navigations. Server work that changes state waits on the single-slot gate, so a
 * profile switch, a save or a token swap does not run in the middle of another gated step. The
 * lifetime token ends every loop on quit, while the pairing and cycle tokens cancel only a browser
 * sign-in wait or the current upload pass.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using System.Net.Http;

namespace LordeRix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Project id handed in by ApplyLaunchHint; when not empty, LoadDestinations preselects the
    /// project with this id in each account's list, and an empty value means nothing is
    /// preselected.
    /// </summary>
    private string destinationHint = "";

    private readonly State state;
    private readonly Vault vault;
    /// <summary>
    /// Shared client whose Token is swapped to state.Token after every SelectProfile; per-account
    /// and per-profile calls elsewhere use their own short-lived Api instances instead.
    /// </summary>
    private readonly Api api = new();
    /// <summary>
    /// When true, server calls, saving, opening URLs and quitting are skipped, and some screens
    /// build their lists locally from fixed entries.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Screen methods add their controls here through Text, Card and Button; Render clears it
    /// before each redraw.
    /// </summary>
    private readonly StackPanel body = new();
    private readonly TextBlock subtitle = new();
    private readonly TextBlock status = new();
    private readonly StackPanel nav = new();
    /// <summary>
    /// Cancelled only by Quit; every loop and most server calls link to it, so cancelling it stops
    /// all background work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Single permit for work that switches the active profile or changes stored state; TickNow and
    /// FlushSignOuts try it with a zero wait and skip the pass when it is held, while user actions
    /// wait for it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private System.Windows.Forms.NotifyIcon? tray;
    private bool quit;
    /// <summary>
    /// screen picks the method Render draws; statusKey lets Render redraw the status line, and the
    /// key "error" keeps the message Error wrote.
    /// </summary>
    private string screen = "welcome", statusKey = "ready";
    /// <summary>
    /// Working copy of the folder being added or edited, null outside that flow; LoadDestinations
    /// and SelectDestination compare it by reference to drop results that arrive after the user
    /// moved on.
    /// </summary>
    private FolderState? draft;
    /// <summary>
    /// pairing covers one browser sign-in wait and is cancelled by any navigation; cycle covers one
    /// TickNow pass and is cancelled by pause, unlink, sign-out and update.
    /// </summary>
    private CancellationTokenSource? pairing, cycle;
    /// <summary>
    /// Updated only by Error: failures is capped at 8 and retryDelay grows as 2^failures minutes up
    /// to 30.
    /// </summary>
    private TimeSpan retryDelay = TimeSpan.FromMinutes(2);
    private int failures;
    private readonly Brush ink = new SolidColorBrush(Color.FromRgb(28, 49, 57));
    private readonly Brush muted = new SolidColorBrush(Color.FromRgb(90, 111, 120));
    private readonly Brush teal = new SolidColorBrush(Color.FromRgb(12, 119, 111));
    /// <summary>
    /// Per profile id, the earliest time a status-only check may run again; TickNow sets it two
    /// minutes ahead on each visit.
    /// </summary>
    private readonly Dictionary<string, DateTime> nextManagementCheck = [];
    private bool updateChecking;
    /// <summary>
    /// Per profile id, the cloned "upgrade" object from that profile's last heartbeat, read by
    /// UpgradeMessage.
    /// </summary>
    private readonly Dictionary<string, JsonElement> upgradeAdvice = [];
    private TextBlock? upgradeHint;
    private Button? upgradeButton;
    /// <summary>
    /// Id of the profile the draft will be bound to; PreviewFolder and StartFolder look the
    /// destination up by this id, and an empty value means none was chosen yet.
    /// </summary>
    private string draftProfileId = "";
    private string detailProfileId = "";
    private FolderState? detailFolder;
    private readonly StackPanel accountHeader = new();
    /// <summary>
    /// refreshingContext stops RefreshContexts from overlapping itself; nextContext is the earliest
    /// time an unforced refresh may run.
    /// </summary>
    private bool refreshingContext;
    private DateTime nextContext;
    private Window? trayWindow;

    /// <summary>
    /// Shows one card per known account id, so an account known only through a profile's context
    /// still gets a card and a sign-in button, followed by the add-account card and the pointer to
    /// the folder flow.
    /// </summary>
    private void AccountView()
    {
        body.Children.Add(Text(T("계정과 이 PC", "Account and this PC"), 30, true));
        body.Children.Add(Text(T("계정은 한 번 연결하세요. 프로젝트는 새 폴더를 추가할 때 선택합니다.", "Connect your account once. Choose a project when adding each folder.")));
        // Merges stored account ids with account ids from profile contexts, dropping empties and
        // duplicates; stored accounts A and a profile on B give [A, B].
        var accounts = state.Accounts.Select(a => a.Id).Concat(state.Profiles.Select(p => p.Context?.AccountId ?? ""))
            .Where(id => id != "").Distinct().ToArray();
        foreach (var id in accounts)
        {
            var account = state.Accounts.FirstOrDefault(a => a.Id == id);
            var profiles = state.Profiles.Where(p => p.Context?.AccountId == id).ToArray();
            var context = profiles.FirstOrDefault()?.Context;
            // A stored account counts as signed in only if it is not signed out, needs no
            // reconnect, and its Expires parses to a time still in the future, so an unparsable
            // Expires shows the account as needing sign-in; an id known only from profiles is
            // active when any of its profiles is usable.
            var active = account is not null
                ? !account.SignedOut && !account.NeedsReconnect
                  && DateTimeOffset.TryParse(account.Expires, out var accountExpires) && accountExpires > DateTimeOffset.UtcNow
                : profiles.Any(p => !p.SignedOut && !p.NeedsReconnect);
            var card = Card(account?.Name ?? context?.Name ?? "BELVINIX", account?.Email ?? context?.Email ?? "");
            card.Children.Add(Text(active ? T("● 로그인됨", "● Signed in") : T("다시 로그인 필요", "Sign in again"), 15, true));
            card.Children.Add(Text($"{Environment.MachineName} · {profiles.Sum(p => p.Folders.Count(f => !f.Removed))}{T("개 폴더 연결", " folders connected")}", 12));
            // Renewal passes every device of this account's profiles and the account id, so
            // Connect asks the browser step to reconnect this same account rather than add a new
            // one.
            card.Children.Add(Button(active ? T("로그인 갱신", "Renew sign-in") : T("다시 로그인", "Sign in again"),
                () => _ = Connect(card, "account", profiles.Select(p => p.Device).ToArray(), id), true));
        }
        var add = Card(accounts.Length == 0 ? T("BELVINIX 계정 연결", "Connect your BELVINIX account") : T("다른 계정", "Another account"),
            T("평소 쓰는 브라우저에서 로그인합니다. 비밀번호는 이 프로그램에 저장하지 않습니다.", "Sign in using your usual browser. This app never stores your password."));
        // The empty expected account and device list tell Connect this is a new account; if the
        // claimed account turns out to be already signed in here, Connect disconnects the new
        // token.
        add.Children.Add(Button(accounts.Length == 0 ? T("브라우저에서 로그인", "Sign in with browser") : T("다른 계정 추가", "Add another account"), () => _ = Connect(add, "account", [], "")));
        if (state.Accounts.Any(a => !a.SignedOut) || state.Profiles.Any(p => !p.SignedOut))
            add.Children.Add(Button(T("이 PC에서 로그아웃…", "Sign out of this PC…"), () => _ = SignOut(), true));
        // RevokePending stays set until FlushSignOuts reaches the server, so this line shows while
        // sign-out is still only local.
        if (state.Accounts.Any(a => a.RevokePending) || state.Profiles.Any(p => p.RevokePending))
            add.Children.Add(Text(T("전송은 중지되었습니다. 인터넷 연결 후 서버 로그아웃을 마칩니다.", "Uploads stopped. Server sign-out will finish when online."), 12));
        Card(T("이제 연구 폴더를 연결하세요", "Connect a research folder next"),
            T("폴더 선택 → 프로젝트 선택 → 범위 확인. 로그인과 프로젝트 선택을 반복하지 않아도 됩니다.",
              "Folder → project → scope review. No repeated browser sign-in for each project."))
            .Children.Add(Button(T("＋ 새 폴더 추가", "＋ Add a folder"), () => { draft = null; draftProfileId = ""; Navigate("folders"); }));
        body.Children.Add(Text(T("로그아웃해도 폴더 위치·프로젝트 연결·BELVINIX 자료와 버전은 보존됩니다.",
            "Signing out preserves folder mappings, BELVINIX materials and versions."), 12));
    }

    /// <summary>
    /// Fetches the project list of each usable stored account with a 15-second limit and adds one
    /// section per account, with a searchable combo box and a choose button, to host. In preview
    /// mode the response is built from stored profiles instead of calling the server. Errors are
    /// caught per account, so one failing account only adds a message and the others still load.
    /// </summary>
    private async Task LoadDestinations(StackPanel host, FolderState selected)
    {
        foreach (var account in state.Accounts.Where(a => !a.SignedOut && !a.NeedsReconnect).ToArray())
            try
            {
                using var client = new Api { Token = account.Token };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var response = preview
                    ? JsonSerializer.SerializeToElement(new
                    {
                        account = new { id = account.Id },
                        session = account.Session,
                        projects = state.Profiles.Where(p => p.Context?.AccountId == account.Id).Select(p => new
                        { id = p.ProjectId, name = p.Project, grant = p.Context?.Grant ?? "" }).ToArray(),
                        truncated = false,
                    })
                    : await client.Call("account_projects", null, timeout.Token);
                // The await may finish after the user left the target screen or picked another
                // folder; the loop then stops adding sections, including for the remaining
                // accounts.
                if (screen != "target" || draft != selected) break;
                // The answer must name the same account id and session as the stored account;
                // otherwise it is handled like any other load failure below.
                if (response.GetProperty("account").GetProperty("id").GetString() != account.Id
                    || response.GetProperty("session").GetString() != account.Session)
                    throw new InvalidDataException("context_mismatch");
                var projects = response.GetProperty("projects").EnumerateArray().Select(p => new DestinationProject(
                    p.GetProperty("id").GetString() ?? "", p.GetProperty("name").GetString() ?? "",
                    p.GetProperty("grant").GetString() ?? "")).ToArray();
                var section = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
                host.Children.Add(section);
                section.Children.Add(Text($"{account.Name} · {account.Email}", 14, true));
                // The combo box shows each DestinationProject through its ToString, "Name ·
                // Grant", which is also what editable text search matches against.
                var choices = new ComboBox { ItemsSource = projects, IsEditable = true, IsTextSearchEnabled = true,
                    MinHeight = 44, MaxDropDownHeight = 280, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 10) };
                AutomationProperties.SetName(choices, T("등록할 프로젝트", "Destination project"));
                section.Children.Add(choices);
                // If no listed project has the hinted id, SelectedItem stays null and the choose
                // button stays disabled.
                if (destinationHint != "")
                    choices.SelectedItem = projects.FirstOrDefault(project => project.Id == destinationHint);
                var connect = Button(T("이 프로젝트 선택 →", "Choose this project →"), () =>
                {
                    if (choices.SelectedItem is DestinationProject project) _ = SelectDestination(account, project, selected);
                });
                connect.IsEnabled = choices.SelectedItem is DestinationProject;
                // Typing text that matches no project leaves SelectedItem null, so the button
                // keeps following the actual selection.
                choices.SelectionChanged += (_, _) => connect.IsEnabled = choices.SelectedItem is DestinationProject;
                section.Children.Add(connect);
                if (projects.Length == 0)
                    section.Children.Add(Text(T("등록 가능한 프로젝트가 없습니다. LUNA에서 참여 권한을 확인하세요.", "No accessible project. Check your BELVINIX project membership."), 12));
                // When the server reports a cut-off list, a search box is added whose results
                // replace the combo box items; this search uses the lifetime token without the
                // 15-second limit.
                if (response.GetProperty("truncated").GetBoolean())
                {
                    section.Children.Add(Text(T("프로젝트가 많으면 이름으로 검색하세요.", "Search by name to find more projects."), 12));
                    var search = new TextBox { MinHeight = 44, MaxLength = 100 };
                    section.Children.Add(search);
                    section.Children.Add(Button(T("프로젝트 검색", "Search projects"), async () =>
                    {
                        try
                        {
                            using var filtered = new Api { Token = account.Token };
                            var filteredResponse = await filtered.Call("account_projects", new { search = search.Text }, lifetime.Token);
                            choices.ItemsSource = filteredResponse.GetProperty("projects").EnumerateArray().Select(p => new DestinationProject(
                                p.GetProperty("id").GetString() ?? "", p.GetProperty("name").GetString() ?? "",
                                p.GetProperty("grant").GetString() ?? "")).ToArray();
                        }
                        catch (Exception error) { Error(error, false); }
                    }, true));
                }
            }
            catch (ApiError error) when (error.Status is 401 or 403)
            {
                // An authorisation failure marks only this account for reconnect and saves, so
                // other accounts keep loading.
                account.NeedsReconnect = true; Save();
                if (screen == "target") host.Children.Add(Text(T("계정에 다시 로그인해 주세요.", "Please sign in again.")));
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException or ApiError or JsonException or InvalidDataException)
            {
                if (screen == "target") host.Children.Add(Text(T("프로젝트를 불러오지 못했습니다. 연결을 확인한 뒤 다시 선택하세요.", "Projects could not load. Check your connection and try again.")));
            }
    }

    /// <summary>
    /// Binds the chosen project for the draft folder: an existing usable profile for the same
    /// account and project is reused at once, otherwise the server is asked to connect the project
    /// and the result is accepted into state. Runs under the gate with a 20-second limit.
    /// </summary>
    private async Task SelectDestination(AccountConnection account, DestinationProject project, FolderState selected)
    {
        var existing = state.Profiles.FirstOrDefault(p => p.Context?.AccountId == account.Id && p.ProjectId == project.Id && !p.SignedOut && !p.NeedsReconnect);
        if (existing is not null) { draftProfileId = existing.Id; Navigate("preview"); return; }
        if (preview) return;
        await gate.WaitAsync();
        try
        {
            using var client = new Api { Token = account.Token };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Request key is the first 16 bytes of SHA-256 over "RootKey:projectId" read as a
            // Guid, so repeating the step for the same folder and project always sends the same
            // key.
            var candidate = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(selected.RootKey + ":" + project.Id))[..16]).ToString();
            var response = await client.Call("account_connect_project", new { project = project.Id, request_key = candidate }, timeout.Token);
            var device = response.GetProperty("device").GetString() ?? "";
            var profile = new ProjectProfile { Device = device, ProjectId = project.Id };
            WorkspaceContext.Parse(response.GetProperty("context"), profile, account.Id);
            // The shared api client takes the token that state holds after accepting the
            // connection.
            state.AcceptConnection(response); Save(); api.Token = state.Token;
            // Only continues to the scope screen if the user is still on the destination step for
            // the same draft, taking the profile id that state now marks active.
            if (screen == "target" && draft == selected)
            {
                draftProfileId = state.ActiveProfile; Navigate("preview");
            }
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Unknown or empty update states, including the initial one, fall to the waiting label.
    /// </summary>
    private string UpdateLabel() => state.UpdateState switch
    {
        "current" => T("최신 버전 확인", "Latest version confirmed"),
        "available" => T("새 버전 있음 · 서명 전 수동 설치", "Update available; manual installation until signed"),
        "downloading" => T("내려받는 중", "Downloading"),
        "ready" => T("설치 준비 완료", "Ready to install"),
        "install_failed" => T("설치 확인 필요 · 자동 재시도 중지", "Check installation; automatic retry stopped"),
        "reboot_required" => T("Windows 재시작 후 확인 필요", "Restart Windows and check again"),
        "check_failed" => T("연결 확인 후 다시 검사", "Check connection; retry later"),
        _ => T("버전 확인 대기", "Waiting to check the version"),
    };

    /// <summary>
    /// Every six hours plus a random 0–19 minutes, reads the published release and compares it with
    /// this assembly's version. A newer version is announced in the sidebar; if the last install
    /// receipt shows that version failed or needs a restart, the loop waits instead of retrying.
    /// With automatic updates on, a signed release and a configured publisher hash, it downloads
    /// and verifies the package, starts a copy of this executable as updater and quits.
    /// </summary>
    private async Task UpdateLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                var release = await VerifiedUpdates.Release(lifetime.Token);
                // A missing or unparsable version, or one not greater than ours (0.8.0 over 0.7.0
                // counts as newer), falls to the else branch and marks the state current.
                if (release.TryGetProperty("version", out var versionValue)
                    && Version.TryParse(versionValue.GetString(), out var found)
                    && found > typeof(Program).Assembly.GetName().Version)
                {
                    // ToString(3) keeps major.minor.build, which is the form the receipt's target
                    // is compared with.
                    state.UpdateVersion = found.ToString(3); state.UpdateState = "available";
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (upgradeHint is not null) upgradeHint.Text = UpgradeMessage();
                        // Dispatcher.InvokeAsync moves the sidebar update onto the UI thread,
                        // since the loop resumes off it.
                        if (upgradeButton is not null) upgradeButton.Content = T("업데이트 ↗", "Update ↗");
                    });
                    var receiptPath = Path.Combine(vault.DirectoryPath, "updates", "last-install.json");
                    // The receipt is only read when it exists and is under 16,000 bytes.
                    if (File.Exists(receiptPath) && new FileInfo(receiptPath).Length < 16_000)
                    {
                        using var receipt = JsonDocument.Parse(File.ReadAllBytes(receiptPath));
                        // A receipt for the same version that failed, or succeeded with exit code
                        // 3010, blocks automatic installing; 3010 is shown as needing a restart,
                        // anything else as a failed install.
                        if (receipt.RootElement.GetProperty("target").GetString() == state.UpdateVersion
                            && (!receipt.RootElement.GetProperty("ok").GetBoolean() || receipt.RootElement.GetProperty("exit").GetInt32() == 3010))
                        {
                            state.UpdateState = receipt.RootElement.GetProperty("exit").GetInt32() == 3010 ? "reboot_required" : "install_failed";
                            // This skips the usual jittered delay and sleeps a plain six hours
                            // before checking again.
                            await Task.Delay(TimeSpan.FromHours(6), lifetime.Token);
                            continue;
                        }
                    }
                    if (state.AutomaticUpdates && release.GetProperty("authenticode").GetBoolean() && VerifiedUpdates.PublisherSha256.Length != 0)
                    {
                        state.UpdateState = "downloading";
                        var directory = Path.Combine(vault.DirectoryPath, "updates");
                        var package = await VerifiedUpdates.Download(api, "", directory, release, lifetime.Token);
                        state.UpdateState = "ready";
                        // Cancels the running upload pass and holds the gate so no tick or other
                        // gated step runs while the package is checked and the process replaced;
                        // the finally below releases it even after Quit.
                        cycle?.Cancel(); await gate.WaitAsync(lifetime.Token);
                        try
                        {
                            UpdatePackage.Verify(package, state.UpdateVersion); Save();
                            var updaterPath = Path.Combine(directory, "updater-" + Guid.NewGuid().ToString("N") + ".exe");
                            // The updater runs from a uniquely named copy of the current
                            // executable and receives the package path and this process id.
                            File.Copy(Environment.ProcessPath!, updaterPath);
                            if (Process.Start(new ProcessStartInfo(updaterPath)
                            {
                                UseShellExecute = false, CreateNoWindow = true,
                                ArgumentList = { "--apply-update", package, Environment.ProcessId.ToString() },
                            }) is null) throw new IOException();
                            Quit();
                            break;
                        }
                        finally { gate.Release(); }
                    }
                }
                else state.UpdateState = "current";
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { state.UpdateState = "check_failed"; }
            // Random.Next(0, 20) yields 0 to 19 minutes, spreading checks from many PCs over time.
            try { await Task.Delay(TimeSpan.FromHours(6) + TimeSpan.FromMinutes(Random.Shared.Next(0, 20)), lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// Handles a start-up hint: "open" just opens the window with no preselected project, any other
    /// value becomes the project id to preselect. If no folder is being drafted it navigates to the
    /// account screen when nothing is signed in, otherwise to folder selection.
    /// </summary>
    internal void ApplyLaunchHint(string hint)
    {
        if (hint == "") return;
        destinationHint = hint == "open" ? "" : hint;
        if (draft is null) Navigate(!state.Accounts.Any(account => !account.SignedOut)
            && !state.Profiles.Any(profile => !profile.SignedOut) ? "account" : "folders");
    }

    /// <summary>
    /// Lists each project profile with its folder count, last attempt time and warnings, and a
    /// button to make it the active profile; in preview mode with no profiles two local entries are
    /// added first.
    /// </summary>
    private void Projects()
    {
        if (preview && state.Profiles.Count == 0)
            state.Profiles.AddRange([
                new ProjectProfile { Id = "preview-a", Project = "Research papers", Folders = [new(), new()] },
                new ProjectProfile { Id = "preview-b", Project = "Experiment results", Folders = [new()] },
            ]);
        // Stores the active profile's working values back before the profile list is read.
        state.StoreCurrent();
        body.Children.Add(Text(T("프로젝트마다, 알맞은 폴더로", "The right folders for each project"), 29, true));
        body.Children.Add(Text(T("프로젝트별 연결 권한과 폴더·자료 이력을 각각 유지합니다. 한 프로젝트의 오류로 다른 연결을 중지하지 않습니다.",
            "Each project retains its own authorization, folders and material history. A failure in one project does not pause the others.")));
        foreach (var profile in state.Profiles.ToArray())
        {
            var card = Card(profile.Project,
                $"{profile.Folders.Count(f => !f.Removed)}{T("개 폴더 연결", " folders connected")}");
            if (profile.LastAttempt is { } last)
                card.Children.Add(Text(T("마지막 확인 시도: ", "Last check attempted: ") + last.ToLocalTime().ToString("g"), 12));
            if (profile.NeedsReconnect)
                card.Children.Add(Text(T("연결 갱신 또는 권한 확인이 필요합니다.", "Renew the connection or check project access.")));
            // A parsable expiry within seven days shows the renewal note: one that expires in five
            // days shows it, one in ten days does not, and an unparsable value shows nothing.
            if (DateTimeOffset.TryParse(profile.Expires, out var expires) && expires <= DateTimeOffset.UtcNow.AddDays(7))
                card.Children.Add(Text(T("연결 갱신 시기입니다.", "Connection renewal is due.")));
            card.Children.Add(Button(profile.Id == state.ActiveProfile
                ? T("현재 프로젝트", "Current project")
                : T("이 프로젝트 열기 →", "Open this project →"), () => _ = SelectProject(profile.Id), true));
        }
        var add = Card(T("프로젝트 연결 추가", "Add another project"), "");
        add.Children.Add(Button(T("LUNA에서 프로젝트 선택 →", "Choose a project in BELVINIX →"), () => _ = Connect(add), false));
    }

    /// <summary>
    /// Makes the chosen profile active under the gate, points the shared client at its token, drops
    /// any draft and saves before showing the status screen.
    /// </summary>
    private async Task SelectProject(string id)
    {
        if (preview) return;
        await gate.WaitAsync();
        try { state.SelectProfile(id); api.Token = state.Token; draft = null; Save(); Navigate("status"); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Asks the server for diagnostics of the active profile, then inspects each active folder
    /// locally, all while holding the gate so background ticks skip. Without a token it goes back
    /// to the welcome screen.
    /// </summary>
    private async Task Diagnose()
    {
        if (preview) return;
        await gate.WaitAsync();
        try
        {
            if (state.Token == "") { Navigate("welcome"); return; }
            api.Token = state.Token;
            var result = await api.Call("diagnostics", new { }, lifetime.Token);
            body.Children.Clear();
            var card = Card(T("연결 상태 점검", "Connection health"), "");
            card.Children.Add(Text(T("프로젝트 권한 확인됨 · ", "Project access verified · ") + result.GetProperty("project_title").GetString()));
            card.Children.Add(Text(result.GetProperty("preservation_configured").GetBoolean()
                ? T("원본 보존소 설정 확인됨. 실제 보존 완료는 파일별 영수증으로 확인하세요.",
                    "Preservation is configured. Check individual receipts for actual durable storage.")
                : T("관리자의 원본 보존소 설정이 필요합니다.", "An administrator must configure preservation storage.")));
            card.Children.Add(Text(T("연결 유효기간: ", "Authorization expires: ") + state.Expires));
            foreach (var folder in state.Folders.Where(folder => !folder.Removed))
            {
                // Inspections run one folder at a time on the thread pool with no cancellation
                // token, so each one finishes even if the app is quitting.
                var scan = await Task.Run(() => Source.Inspect(folder, CancellationToken.None));
                var row = Card(folder.Label);
                row.Children.Add(Text((scan.Complete ? T("폴더 검사 완료", "Folder inspection complete") : T("폴더 접근 또는 검사 범위를 확인하세요", "Check folder access or inspection limits")) + " · " + scan.TotalFiles + T("개 파일", " files")));
                row.Children.Add(Text(scan.OnlineFiles + T("개 온라인 전용 · ", " online-only · ") + scan.ExcludedFiles + T("개 제외 항목", " excluded items")));
            }
            card.Children.Add(Text(T("OneDrive 클라우드 최신성은 이 검사로 확인하지 않습니다. 본문·토큰·비밀 값은 진단 내역에 포함하지 않습니다.",
                "This check does not verify OneDrive cloud freshness. Diagnostics do not include document bodies, tokens or secrets."), 12));
            // Renewal keeps the same project through Connect's "renew" purpose, which sends this
            // PC's current device.
            card.Children.Add(Button(T("같은 프로젝트 연결 갱신 →", "Renew this project connection →"), () => _ = Connect(card, "renew"), true));
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Sets up the window from stored state: loads profiles, sizes the window to fit the screen,
    /// applies the shared button style, builds the layout, and outside preview mode creates the
    /// tray icon and starts the worker, heartbeat and update loops.
    /// </summary>
    public MainWindow(State state, Vault vault, bool preview = false)
    {
        this.state = state; this.vault = vault; this.preview = preview;
        // Profiles must be loaded before the initial screen is picked from their count below.
        state.LoadProfiles(); Title = "GalmeLix · 검증판 / Preview"; Icon = BrandIcon.Window(); Width = Math.Min(1000, SystemParameters.WorkArea.Width);
        // Sizes are capped by the work area: on a 1366×728 area the window opens 1000×728 with a
        // minimum height of 650.
        Height = Math.Min(770, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(720, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(650, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(245, 248, 249));
        FontFamily = new FontFamily("Segoe UI, Malgun Gothic");
        FontSize = 14;
        Foreground = ink;
        // Keyed by type, this style applies to every Button in the window: 44-pixel minimum
        // height, rounded corners, and lower opacity when hovered or disabled.
        Resources.Add(typeof(Button), XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Setter Property='MinHeight' Value='44'/><Setter Property='Padding' Value='18,10'/><Setter Property='Margin' Value='0,5,9,5'/><Setter Property='Background' Value='#0C776F'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Background='{TemplateBinding Background}' CornerRadius='9' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.86'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>")!);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Content = grid;
        var sidebar = new StackPanel { Margin = new Thickness(22, 28, 18, 20) };
        grid.Children.Add(new ScrollViewer { Content = sidebar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        sidebar.Children.Add(BrandHeading(28));
        sidebar.Children.Add(Text("FOLDER CONNECTOR", 11));
        sidebar.Children.Add(new Border { Height = 28 });
        sidebar.Children.Add(nav);
        var panel = new Grid { Margin = new Thickness(26, 26, 30, 22) };
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        subtitle.Margin = new Thickness(0, 0, 0, 18); subtitle.FontSize = 12; subtitle.Foreground = muted;
        accountHeader.Margin = new Thickness(0, 0, 0, 16);
        panel.Children.Add(accountHeader);
        var scroller = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(scroller, 1); panel.Children.Add(scroller);
        status.TextWrapping = TextWrapping.Wrap; status.Margin = new Thickness(0, 14, 0, 0); status.Foreground = muted; status.FontSize = 12;
        Grid.SetRow(status, 2); panel.Children.Add(status);
        // Closing only hides the window to the tray unless Quit set quit or the window is in
        // preview mode.
        Closing += (_, e) => { if (!quit && !preview) { e.Cancel = true; Hide(); tray?.ShowBalloonTip(2500, T("백그라운드에서 확인합니다", "Running in the background"), T("트레이의 BELVINIX 아이콘에서 열거나 종료하세요.", "Open or quit from the BELVINIX tray icon."), System.Windows.Forms.ToolTipIcon.Info); } };
        screen = state.Profiles.Count == 0 ? "welcome" : "status";
        Render();
        // Becoming visible forces a context refresh; hiding also hides the tray pop-up.
        IsVisibleChanged += async (_, __) =>
        {
            if (IsVisible) await RefreshContexts(true);
            else trayWindow?.Hide();
        };
        if (!preview)
        {
            tray = new System.Windows.Forms.NotifyIcon { Icon = BrandIcon.Tray(),
                Text = "GalmeLix", Visible = true };
            // A left click opens the tray pop-up on the window's dispatcher; right clicks are left
            // to the context menu.
            tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left)
                Dispatcher.Invoke(ShowTray); };
            tray.DoubleClick += (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); });
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("BELVINIX 열기 / Open", null, (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); }));
            menu.Items.Add("업데이트 / Update", null, (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); _ = CheckUpdate(); }));
            menu.Items.Add("종료 / Quit", null, (_, _) => Dispatcher.Invoke(Quit));
            tray.ContextMenuStrip = menu;
            // Readiness is reported through UpdateHealth only after the first render.
            ContentRendered += (_, _) => UpdateHealth.Ready();
            // The three loops run unawaited for the window's lifetime and stop when lifetime is
            // cancelled.
            _ = Worker();
            _ = StatusLoop();
            _ = UpdateLoop();
        }
    }
}
