/*
 * Produces a 16×16 Image for a cleanup entry, or null when no icon can be found. A lookup key is
 * derived first. A PNG with that name in the Icons folder beside the application takes priority.
 * Otherwise the first icon of a mapped executable is extracted from the first install folder that
 * yields one. Any exception also yields null, so callers must handle a missing icon.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace LorsaDex;

internal static class CleanupBrandIcon
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ExtractIcon(nint instance, string path, uint index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    internal static Image? Get(string name, string? process)
    {
        // An explicit process wins, even when the name starts with AMD. With process null, "NVIDIA
        // Control Panel" gives "nvidia". With process "Chrome", the key is "chrome".
        var key = (process ?? (name.StartsWith("AMD", StringComparison.OrdinalIgnoreCase) ? "amd" : name.StartsWith("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "nvidia" : null))?.ToLowerInvariant();
        if (key is null) return null;
        try
        {
            // Prefer bundled PNG assets when available
            var bundled = Path.Combine(AppContext.BaseDirectory, "Icons", key + ".png");
            BitmapSource? src = null;
            if (File.Exists(bundled))
            {
                src = new BitmapImage(new Uri(bundled));
            }
            else
            {
                // Runtime icon discovery from known app executable locations
                var relative = key switch
                {
                    "msedge" => @"Microsoft\Edge\Application\msedge.exe",
                    "chrome" => @"Google\Chrome\Application\chrome.exe",
                    "brave" => @"BraveSoftware\Brave-Browser\Application\brave.exe",
                    "firefox" => @"Mozilla Firefox\firefox.exe",
                    "steam" => @"Steam\steam.exe",
                    "amd" => @"AMD\CNext\CNext\RadeonSoftware.exe",
                    "cursor" => @"Programs\cursor\Cursor.exe",
                    "acrord32" => @"Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                    _ => null
                };
                // A key with neither a bundled PNG nor a path mapping, such as "nvidia" without
                // its PNG, gives no icon.
                if (relative is null) return null;
                foreach (var root in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                })
                {
                    // GetFolderPath returns an empty string for a folder the system lacks, so that
                    // root is skipped.
                    if (string.IsNullOrEmpty(root)) continue;
                    var exe = Path.Combine(root, relative);
                    if (!File.Exists(exe)) continue;
                    var h = ExtractIcon(IntPtr.Zero, exe, 0);
                    // ExtractIcon returns zero when the file has no icon and 1 when the file is
                    // not a valid executable, icon or library file.
                    if (h == IntPtr.Zero || h == (IntPtr)1) continue;
                    // The finally destroys the handle after each attempt, whether the conversion
                    // succeeds or throws. The break keeps the first root that works.
                    try
                    {
                        src = Imaging.CreateBitmapSourceFromHIcon(h, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(16, 16));
                        break;
                    }
                    finally { DestroyIcon(h); }
                }
            }
            // A right margin of 6 spaces the icon from the text placed after it.
            return src is null ? null : new Image { Source = src, Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0) };
        }
        catch (Exception) { return null; }
    }
}
