/*
 * Refreshes each profile's server context and builds the tray pop-up. RefreshContexts runs only
 * while the window is visible and not already refreshing, at most every two minutes unless forced,
 * and five minutes after an error. ShowTray rebuilds the pop-up each time from current state.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text.Json;

namespace LordeRix;

public sealed partial class MainWindow
{
    private async Task RefreshContexts(bool force = false)
    {
        // Calls while the window is hidden, while a refresh runs, or before the next due time
        // (unless forced) return at once.
        if (preview || refreshingContext || !IsVisible || (!force && DateTime.UtcNow < nextContext)) return;
        refreshingContext = true; nextContext = DateTime.UtcNow.AddMinutes(2);
        try
        {
            foreach (var profile in state.Profiles.Where(p => !p.SignedOut && p.Token != "").ToArray())
            {
                if (!IsVisible) break;
                var token = profile.Token;
                using var client = new Api { Token = token };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    var value = await client.Call("context", null, timeout.Token);
                    // Parsing happens before taking the gate so the slow part does not block gated
                    // work.
                    var context = WorkspaceContext.Parse(value, profile, profile.Context?.AccountId);
                    await gate.WaitAsync(timeout.Token);
                    try
                    {
                        // The context is applied only if the profile was not signed out and its
                        // token did not change during the request, so an answer for an old token
                        // is dropped.
                        if (!profile.SignedOut && profile.Token == token)
                        {
                            profile.Context = context;
                            profile.Project = value.GetProperty("project").GetProperty("name").GetString() ?? profile.Project;
                            if (state.ActiveProfile == profile.Id) state.Project = profile.Project;
                            Save();
                        }
                    }
                    finally { gate.Release(); }
                }
                catch (ApiError error) when (error.Status is 401 or 403)
                {
                    // Same token check, so a failure for a replaced token does not flag the new
                    // one.
                    if (profile.Token == token) { profile.NeedsReconnect = true; Save(); }
                }
                catch (Exception error) when (error is HttpRequestException or OperationCanceledException
                    or ApiError or JsonException or InvalidDataException or FormatException)
                {
                    // Any other failure pushes the next refresh five minutes out, while the loop
                    // continues with the remaining profiles.
                    nextContext = DateTime.UtcNow.AddMinutes(5);
                }
            }
            UpdateAccountHeader();
            // Only screens that show context data are redrawn.
            if (screen is "status" or "activity" or "account") Render();
        }
        finally { refreshingContext = false; }
    }

    /// <summary>
    /// Rebuilds the tray pop-up from scratch, closing any earlier one, with at most four active
    /// folders per profile and buttons to open the window or pause and resume all.
    /// </summary>
    private void ShowTray()
    {
        if (trayWindow is not null) { trayWindow.Close(); trayWindow = null; }
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(BrandHeading(23));
        stack.Children.Add(Text(Environment.MachineName, 12));
        foreach (var profile in state.Profiles)
        {
            stack.Children.Add(Text(AccountLabel(profile), 12));
            foreach (var folder in profile.Folders.Where(f => !f.Removed).Take(4))
                stack.Children.Add(Text($"{folder.Label} → {profile.Project}\n{FolderStatus(profile, folder)}", 13));
        }
        stack.Children.Add(Button(T("내 폴더 관리창 열기", "Open My folders"), () =>
        {
            trayWindow?.Close(); Show(); WindowState = WindowState.Normal; Activate(); Navigate("status");
        }));
        stack.Children.Add(Button(state.Paused ? T("전체 재개", "Resume all") : T("전체 일시중지", "Pause all"), () =>
        {
            // With everyone signed out, the button opens the account screen instead of toggling
            // the pause.
            if (state.Profiles.All(p => p.SignedOut))
            {
                Show(); Navigate("account");
            }
            else
            {
                state.Paused = !state.Paused;
                if (state.Paused) cycle?.Cancel();
                Save();
            }
            trayWindow?.Close();
        }, true));
        trayWindow = new Window { Title = "BELVINIX", Width = 380, MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 40), SizeToContent = SizeToContent.Height,
            ShowInTaskbar = false, Topmost = true, ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow,
            Background = Background, Foreground = ink, FontFamily = FontFamily,
            Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        // Sharing the window's resources applies the same button style inside the pop-up.
        trayWindow.Resources = Resources;
        // Anchored near the bottom right: with the work area's right edge at 1920 it opens at
        // 1520, never left of the work area.
        trayWindow.Left = Math.Max(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Right - 400);
        trayWindow.Top = SystemParameters.WorkArea.Bottom - 480;
        trayWindow.Deactivated += (_, _) => trayWindow?.Hide();
        trayWindow.Show();
    }
}
