/*
 * Handles each command-line mode before any normal start. Installer caching, update apply, the
 * self-tests and a source inspection that prints JSON counts all run without creating the WPF
 * Application. Preview mode renders every screen in two languages to PNG files. Normal and
 * uninstall runs name their kernel objects after the user's SID, or the user name if there is
 * none, so they are per user. A second launch signals the running owner to show its window.
 * Uninstall signals it to stop, then waits for the owner mutex before clearing startup
 * registration and stored state.
 */
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LordeRix;

public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        if (args.Length == 2 && args[0] == "--cache-installer-source") return InstallerSource.Cache(args[1]);
        if (args.Length == 3 && args[0] == "--apply-update" && int.TryParse(args[2], out var ownerProcess)) return UpdateInstaller.Apply(args[1], ownerProcess);
        if (args.Length == 2 && args[0] == "--self-test") return SelfTest.Run(args[1]).GetAwaiter().GetResult();
        if (args.Length == 3 && args[0] == "--integration-test") return SelfTest.Integration(args[1], args[2]).GetAwaiter().GetResult();
        // Exit code is 0 for a complete scan, 2 for an incomplete one and 1 for any exception,
        // including an invalid root.
        if (args.Length == 2 && args[0] == "--inspect-source") {
            try {
                var scan = Source.Inspect(new FolderState { Root = Source.ValidateRoot(args[1]), Subfolders = true }, default);
                Console.WriteLine(JsonSerializer.Serialize(new { complete = scan.Complete, files = scan.TotalFiles, bytes = scan.TotalBytes, online = scan.OnlineFiles, skipped = scan.ExcludedFiles }));
                return scan.Complete ? 0 : 2;
            } catch (Exception) { return 1; }
        }
        // Explicit shutdown lets the main window be hidden or closed without ending the process.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        if (args.Length == 2 && args[0] == "--ui-test") return WorkspaceUiTest.Run(args[1]);
        if (args.Length == 2 && args[0] == "--preview") {
            Directory.CreateDirectory(args[1]);
            var preview = new MainWindow(WorkspaceUiTest.Fixture(), new Vault(Path.Combine(args[1], "unused-state")), true);
            preview.Show();
            // Two languages by eleven screens give 22 images, named like "en-status.png".
            foreach (var language in new[] { "ko", "en" }) foreach (var screen in new[] { "welcome", "projects", "folders", "preview", "status", "settings", "help", "target", "detail", "activity", "account" }) {
                preview.Preview(screen, language); preview.UpdateLayout();
                // The bitmap uses the window's measured size after UpdateLayout, at 96 DPI.
                var bitmap = new RenderTargetBitmap((int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(preview);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(args[1], language + "-" + screen + ".png")); encoder.Save(stream);
            }
            preview.PreviewClose();
            return 0;
        }
        var userId = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // The stop event is set before waiting, so a running owner can shut down and release the
        // mutex. If it is not released within 10 seconds, uninstall returns 1. An abandoned mutex
        // still counts as acquired.
        if (args.Contains("--uninstall")) {
            using var stop = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LordeRixtop-" + userId);
            stop.Set();
            using var owner = new Mutex(false, "Local\\GalmeLix-" + userId);
            try { if (!owner.WaitOne(10000)) return 1; } catch (AbandonedMutexException) {}
            try {
                Startup.Set(false);
                new Vault(null).Forget();
                return 0;
            } finally { owner.ReleaseMutex(); }
        }
        var started = new Vault(null);
        State state;
        // If loading fails, the process exits with 1 and the stored data is left unchanged.
        try { state = started.Load(); }
        catch {
            MessageBox.Show("저장된 연결 정보를 열 수 없습니다. 기존 정보는 보존했습니다. BELVINIX 고객센터에 문의하세요.\nSaved settings could not be opened. They have been preserved. Contact BELVINIX support.", "GalmeLix");
            return 1;
        }
        if (args.Length == 2 && args[0] == "--installed-package") UpdateHealth.Register(args[1]);
        // The first non-empty hint from any argument is saved before the single-instance check. A
        // second launch that only signals "show" still passes its hint to the owner, which
        // consumes it in the show callback.
        var hint = args.Select(LaunchHint.Parse).FirstOrDefault(v => v != "") ?? "";
        if (hint != "") LaunchHint.Save(started, hint);
        var mutex = new Mutex(true, "Local\\GalmeLix-" + userId, out var owns);
        try {
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LordeRixhow-" + userId);
            using var stop = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LordeRixtop-" + userId);
            // Only the process that created the mutex carries on. Any other launch just wakes the
            // owner's window and exits with 0.
            if (!owns) { show.Set(); return 0; }
            var window = new MainWindow(state, started, false);
            window.ApplyLaunchHint(LaunchHint.Consume(started));
            // This wait re-arms after every signal and has no timeout, so each later launch can
            // show the window again. The callback runs on a pool thread, so it marshals the work
            // to the dispatcher.
            var showWait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => window.Dispatcher.BeginInvoke(() => { window.ApplyLaunchHint(LaunchHint.Consume(started)); window.Show(); window.WindowState = WindowState.Normal; window.Activate(); }), null, -1, false);
            // Unlike show, the stop wait fires only once.
            var stopWait = ThreadPool.RegisterWaitForSingleObject(stop, (_, _) => window.Dispatcher.BeginInvoke(window.StopForUninstall), null, -1, true);
            // A --background start stays hidden only if a token or an account exists. Otherwise
            // the window opens so the user can connect.
            if (!args.Contains("--background") || (state.Token == "" && state.Accounts.Count == 0)) window.Show();
            // Ending the Windows session takes the same stop path as uninstall.
            app.SessionEnding += (_, _) => window.StopForUninstall();
            app.Run();
            showWait.Unregister(null); stopWait.Unregister(null);
            return 0;
        } finally { mutex.Dispose(); }
    }
}
