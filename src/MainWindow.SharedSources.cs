/*
 * Handles folders shared between PCs: making a folder a source, listing this project's sources,
 * joining one in standby, choosing the matching local folder, and taking over collection. Each
 * server step holds the gate and first selects the folder's owning profile, or the profile opened
 * in details, so the shared client uses the right token. Server answers are applied through
 * FolderProtocol and followed by a manifest import where the folder needs one. Errors are reported
 * without counting toward the repeated-failure pause.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Text.Json;

namespace LordeRix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Quit returns at once in preview mode.
    /// </summary>
    public void StopForUninstall() => Quit();

    private async Task RegisterSource(FolderState folder)
    {
        if (preview || MessageBox.Show(this, T("같은 프로젝트의 다른 PC에서 이 자료 연결을 선택할 수 있게 합니다. 처음에는 이 PC만 업로드합니다. 계속할까요?", "Make this source selectable on another PC for this project? Initially only this PC uploads."),
            "BELVINIX", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        await gate.WaitAsync();
        try
        {
            SelectFolderOwner(folder);
            // The folder's binding is registered under the owning profile's token selected just
            // above.
            var response = await api.Call("register_source", new { binding = folder.Binding }, lifetime.Token);
            FolderProtocol.Apply(folder, response); Save(); Render();
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }

    private async Task SharedSources()
    {
        if (preview) return;
        await gate.WaitAsync();
        try
        {
            // The profile opened in details takes precedence; otherwise the active profile is
            // used.
            if (detailProfileId != "") state.SelectProfile(detailProfileId);
            api.Token = state.Token;
            var response = await api.Call("sources", new { }, lifetime.Token);
            body.Children.Clear();
            var card = Card(T("기존 자료를 같은 이력으로 이어 연결", "Connect to the same existing material history"),
                T("같은 사용자의 같은 프로젝트에 등록한 자료 연결입니다. 새 PC는 대기 상태로 시작하며, 폴더 선택·범위 확인·수집 담당 전환을 마쳐야 업로드합니다.",
                  "Sources belong to your account and this project. This PC starts in standby. Select a folder, review scope and explicitly switch collection before uploading."));
            var available = 0;
            foreach (var source in response.GetProperty("sources").EnumerateArray())
            {
                // Sources this PC already follows are skipped, so available counts only joinable
                // ones.
                if (source.GetProperty("joined").GetBoolean()) continue;
                available++;
                var id = source.GetProperty("id").GetString()!;
                card.Children.Add(Button(source.GetProperty("label").GetString() + " · " + source.GetProperty("files").GetInt32() + T("개 파일", " files"), () => JoinSource(id), false));
            }
            if (available == 0) card.Children.Add(Text(T("연결할 기존 자료가 없습니다. 기존 PC에서 ‘여러 PC에서 같은 자료로 연결’을 먼저 선택하세요.",
                "No source is available. On the existing PC, select Make this source available to another PC first."), 14, false));
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// After confirmation, follows the source under the gate: reuses the folder already tied to it
    /// or creates one, takes the binding from the answer, and imports the manifest. The folder
    /// stays locally paused with downloads off, so nothing uploads until a location is chosen and
    /// collection is taken over.
    /// </summary>
    private async Task JoinSource(string source)
    {
        if (MessageBox.Show(this, T("현재 프로젝트의 기존 자료 이력에 이 PC를 대기 연결할까요? 원본을 업로드하거나 담당 PC를 바꾸지 않습니다.", "Join this existing history in standby? This does not upload files or switch the collector."), "BELVINIX", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        await gate.WaitAsync();
        try
        {
            if (detailProfileId != "") state.SelectProfile(detailProfileId);
            api.Token = state.Token;
            var folder = state.Folders.FirstOrDefault(f => f.SourceId == source) ?? new FolderState { SourceId = source };
            // The collector revision of a reused folder goes with the request; a new folder sends
            // its default.
            var response = await api.Call("follow", new { source, root_key = folder.RootKey, collector_revision = folder.CollectorRevision }, lifetime.Token);
            folder.Binding = response.GetProperty("binding").GetString()!;
            folder.Label = T("공유 자료 폴더", "Existing source folder");
            folder.Removed = false; folder.RemovePending = false; folder.LocalPaused = true; folder.CloudDownload = false;
            folder.ManifestRequired = true;
            FolderProtocol.Apply(folder, response);
            await FolderProtocol.Import(api, folder, lifetime.Token);
            // Reusing an existing folder object avoids a second entry for the same source.
            if (!state.Folders.Contains(folder)) state.Folders.Add(folder);
            Save(); Navigate("status");
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Picks the local folder for a shared source, checking overlap only against the active
    /// profile's other folders that have a root. The draft stays paused with downloads off and a
    /// required manifest, then goes to the scope screen under the folder's owning profile.
    /// </summary>
    private void LocateFolder(FolderState folder)
    {
        var dialog = new OpenFolderDialog { Title = T("이 자료에 해당하는 PC 폴더 선택", "Choose the PC folder corresponding to this source"), Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var path = Source.ValidateRoot(dialog.FolderName);
            if (state.Folders.Any(f => f != folder && !f.Removed && f.Root != "" && (path.Equals(f.Root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(f.Root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || f.Root.StartsWith(path + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))) throw new IOException("overlapping_folder");
            draftProfileId = FolderOwner(folder)?.Id ?? "";
            draft = CopyFolder(folder); draft.Root = path; draft.LocalPaused = true; draft.CloudDownload = false;
            draft.ManifestRequired = true;
            Navigate("preview");
        }
        catch (Exception error) { Error(error, false); }
    }

    /// <summary>
    /// Without a local root it asks for one first. Otherwise it shows the current collector from a
    /// takeover preview, and after confirmation takes over with the preview's token, imports the
    /// manifest and unpauses the folder.
    /// </summary>
    private async Task TakeOver(FolderState folder)
    {
        if (folder.Root == "") { LocateFolder(folder); return; }
        await gate.WaitAsync();
        try
        {
            SelectFolderOwner(folder);
            var takeoverPreview = await api.Call("takeover_preview", new { binding = folder.Binding }, lifetime.Token);
            if (MessageBox.Show(this, T("수집 담당을 이 PC로 바꿉니다. 이전 PC의 이후 업로드는 거절되고 기존 자료·버전은 보존됩니다.\n\n현재 담당: ", "Switch collection to this PC. Further uploads from the previous PC are rejected; existing materials and versions remain.\n\nCurrent collector: ") + takeoverPreview.GetProperty("previous_collector").GetString() + "\n" + folder.Root,
                "BELVINIX", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            var response = await api.Call("takeover", new { token = takeoverPreview.GetProperty("token").GetString() }, lifetime.Token);
            FolderProtocol.Apply(folder, response); folder.ManifestRequired = true;
            await FolderProtocol.Import(api, folder, lifetime.Token);
            folder.LocalPaused = false;
            Save(); Render();
        }
        catch (Exception error) { Error(error, false); }
        finally { gate.Release(); }
    }
}
