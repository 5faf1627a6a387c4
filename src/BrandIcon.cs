/*
 * Loads the application icon embedded as a WPF resource in two forms: the largest frame for
 * windows and a 32×32 icon for the tray.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LordeRix;

public static class BrandIcon
{
    static readonly Uri Source = new("pack://application:,,,/Assets/belvinix.ico", UriKind.Absolute);

    /// <summary>
    /// Ordering by PixelWidth picks the widest frame the ICO holds.
    /// </summary>
    public static BitmapFrame Window() =>
        new IconBitmapDecoder(Source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.OrderByDescending(frame => frame.PixelWidth).First();

    public static Icon Tray()
    {
        using var stream = Application.GetResourceStream(Source)!.Stream;
        using var source = new Icon(stream, 32, 32);
        // A clone is returned because the stream and the source icon are disposed when the method
        // returns.
        return (Icon)source.Clone();
    }
}
