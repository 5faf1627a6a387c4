/*
 * Renders the main window against fixed sample data and checks it from the outside, failing fast
 * with an exception on the first broken expectation. The profiles built by Fixture feed one
 * MainWindow. Walk then gives each check a flat view of the window's realized visual tree. Run
 * drives the window through views, languages and widths, then through pause and setup-wizard
 * clicks in a fixed order. Later steps depend on the wizard state left by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LordeRix;

public static class WorkspaceUiTest
{
    /// <summary>
    /// Builds two profiles that share the same account context. The second profile's only folder is
    /// locally paused, which the global-pause check later relies on. ProjectId appends n to a
    /// prefix ending in eleven zeros, so n = 2 gives a last group of "000000000002".
    /// </summary>
    public static State Fixture()
    {
        var s = new State();
        foreach (var n in new[] { 1, 2 }) s.Profiles.Add(new ProjectProfile
        {
            Id = "synthetic-" + n, Device = "synthetic-" + n,
            ProjectId = "00000000-0000-0000-0000-00000000000" + n,
            Project = n == 1 ? "문헌 검토 · Literature review" : "실험 결과 · Experiments",
            Token = "synthetic-not-a-real-token", LastStatus = "received",
            Context = new() { AccountId = "synthetic", Name = "연구자 · Researcher", Email = "researcher@example.org", Grant = "연구과제 · Research grant", GrantId = "synthetic-grant", Verified = DateTimeOffset.UtcNow },
            Folders = [new FolderState { Label = n == 1 ? "논문 · Papers" : "결과 · Results",
                Root = n == 1 ? @"C:\Research\OneDrive\Papers" : @"C:\Research\Experiments",
                Binding = "binding-" + n, LastScan = DateTime.UtcNow, LocalPaused = n == 2,
                Files = [new() { Record = "synthetic-receipt" }] }]
        });
        s.ActiveProfile = s.Profiles[0].Id; s.LoadProfiles(); return s;
    }

    /// <summary>
    /// Walks the tree depth-first, yielding each parent before its children. Only realized visual
    /// children are reached, so a check cannot see content that has not been laid out.
    /// </summary>
    private static IEnumerable<DependencyObject> Walk(DependencyObject parent)
    {
        yield return parent;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            foreach (var child in Walk(VisualTreeHelper.GetChild(parent, i))) yield return child;
    }

    /// <summary>
    /// Returns 0 and writes result.json when every check passes. Any exception stops the remaining
    /// checks, is written to failure.txt, and makes the method return 1.
    /// </summary>
    public static int Run(string output)
    {
        Directory.CreateDirectory(output);
        var results = new List<string>();
        try
        {
            var s = Fixture();
            var window = new MainWindow(s, new Vault(Path.Combine(output, "unused-vault")), true);
            window.Show();
            if (window.Icon == null || window.Icon.Width < 128) throw new Exception("missing high-resolution window icon");
            using (var tray = BrandIcon.Tray()) if (tray.Width != 32) throw new Exception("missing tray icon");
            results.Add("high-resolution branded window and tray icon loaded");
            // 2 widths × 2 languages × 6 views gives 24 cases, each with its own screenshot.
            foreach (var width in new[] { 1000, 736 })
            foreach (var lang in new[] { "ko", "en" })
            foreach (var view in new[] { "status", "account", "activity", "folders", "settings", "help" })
            {
                // UpdateLayout must run before walking or rendering so that the tree and
                // ActualWidth reflect the newly previewed view.
                window.Width = width; window.Preview(view, lang); window.UpdateLayout();
                var elements = Walk(window).ToArray();
                var text = string.Join("\n", elements.OfType<TextBlock>().Select(t => t.Text));
                if (!elements.OfType<Button>().Any(b => b.Content is string c && (c.Contains("업데이트") || c.Contains("Update")))) throw new Exception("always-visible update button absent");
                if (!text.Contains("researcher@example.org")) throw new Exception("verified account absent");
                if (view is "status" && (!text.Contains("Literature review") || !text.Contains("Experiments") || !text.Contains(@"C:\Research\OneDrive\Papers"))) throw new Exception("cross-profile mappings absent");
                if (view is "account" && (elements.OfType<ComboBox>().Any() || text.Contains("Literature review"))) throw new Exception("account view must not require a project");
                // The 44 minimum applies to every button in the tree, including buttons outside
                // the current view.
                if (elements.OfType<Button>().Any(b => b.MinHeight < 44)) throw new Exception("touch target too small");
                // Casting ActualWidth to int drops the fraction. At 96 DPI one device-independent
                // unit maps to one pixel.
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var file = File.Create(Path.Combine(output, $"{lang}-{view}-{width}.png"))) encoder.Save(file);
                results.Add($"{lang}/{view}/{width}: account, mappings, touch targets, actual WPF render");
            }
            window.Preview("status", "ko"); window.UpdateLayout();
            Walk(window).OfType<Button>().First(b => b.Content?.ToString() == "전체 일시중지").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Lays out before the lookup so buttons from the previous step exist, and again
            // afterwards so the click's effects are visible to the next check.
            void Click(string label) { window.UpdateLayout(); Walk(window).OfType<Button>().First(b => b.Content?.ToString() == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); window.UpdateLayout(); }
            // Both flags must be true: the global pause is on and the second profile's own folder
            // pause is still set.
            if (!s.Paused || !s.Profiles[1].Folders[0].LocalPaused) throw new Exception("global pause changed independent folder selection");
            results.Add("global pause preserves independent folder pauses");
            window.Preview("folders", "ko"); window.UpdateLayout(); Click("폴더 찾아보기…");
            // After a folder is chosen, the wizard must show step 2 of 3.
            if (!Walk(window).OfType<TextBlock>().Any(t => t.Text.Contains("2 / 3"))) throw new Exception("folder must precede destination");
            results.Add("wizard folder then project");
            Click("이 프로젝트에 연결 →");
            // The button is captured once, and its IsEnabled is re-read after each later step, so
            // these checks assume the same button instance persists.
            var start = Walk(window).OfType<Button>().First(b => b.Content?.ToString() == "이 범위로 자동 등록 시작");
            if (start.IsEnabled) throw new Exception("scope requires review and consent");
            Click("파일 확인 (업로드하지 않음)");
            if (start.IsEnabled) throw new Exception("review alone is not consent");
            // Sets IsChecked directly rather than simulating a click, so only binding or change
            // handlers react.
            Walk(window).OfType<CheckBox>().First(c => c.Content is TextBlock t && t.Text.StartsWith("선택한 프로젝트")).IsChecked = true;
            if (!start.IsEnabled) throw new Exception("review and consent enable intake");
            results.Add("wizard explicit reviewed-scope consent");
            // Raising the Click event runs the checkbox's click handlers but does not itself
            // toggle IsChecked.
            Walk(window).OfType<CheckBox>().First(c => c.Content is TextBlock t && t.Text == "하위 폴더도 포함").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (start.IsEnabled) throw new Exception("scope change must invalidate review");
            results.Add("wizard scope changes invalidate prior review");
            // With a connected account added, the wizard must list both projects in a combo box
            // with nothing preselected. Index 1 selects the second entry, which is why the preview
            // must then mention "Experiments".
            s.Accounts.Add(new AccountConnection { Id = "synthetic", Session = Guid.NewGuid().ToString(), Name = "Researcher", Email = "researcher@example.org", Token = new string('a', 64), Expires = DateTimeOffset.UtcNow.AddDays(90).ToString("O") });
            window.Preview("folders", "ko"); Click("폴더 찾아보기…");
            var combo = Walk(window).OfType<ComboBox>().Single();
            if (combo.Items.Count != 2 || combo.SelectedIndex != -1) throw new Exception("project choice must follow folder selection and be explicit");
            combo.SelectedIndex = 1; Click("이 프로젝트 선택 →");
            if (!Walk(window).OfType<TextBlock>().Any(t => t.Text.Contains("Experiments"))) throw new Exception("selected destination absent from scope preview");
            results.Add("account login then folder then explicit in-app project selection");
            window.PreviewClose();
            // On success checks is 30: the icon check, 24 render cases, and five behaviour checks.
            File.WriteAllText(Path.Combine(output, "result.json"), JsonSerializer.Serialize(new { ok = true, checks = results.Count, cases = results, synthetic_only = true, actual_wpf = true }));
            return 0;
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString()); return 1; }
    }
}
