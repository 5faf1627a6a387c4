/*
 * Lets a caller render any screen in a chosen language and close the window without hiding to
 * tray.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text.Json;

namespace LordeRix;

public sealed partial class MainWindow
{
    public void Preview(string page, string language)
    {
        state.Language = language; screen = page; Render();
    }

    public void PreviewClose()
    {
        quit = true; Close();
    }
}
