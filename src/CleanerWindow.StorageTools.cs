/*
 * Builds a row of buttons that hand storage cleanup over to outside tools: Windows settings pages,
 * the shell, Steam, the Xbox app and the user's OneDrive folders. Access creates the panel through
 * a local Add helper. Add wraps each action so that an exception becomes a message box owned by
 * Host instead of escaping the click handler. The OneDrive entry lists the folders from
 * DetectOneDriveRoots in a modal dialog. The Steam and Xbox entries ask first and open the client
 * only when the user answers Yes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using static LorsaDex.RegistryWindow;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
    /// <summary>
    /// Sequential layout with a Unicode charset keeps the fields in their declared order and
    /// marshals the string fields as wide-character strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }
    private struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
    /// <summary>
    /// The configured OneDrive folders, for the OneDrive action and the OneDrive files tool.
    /// </summary>
    private static string[] DetectOneDriveRoots()
    {
        // OfType drops the null that an unset variable returns, and Directory.Exists drops paths
        // that no longer exist. If OneDrive and OneDriveConsumer both name D:\OneDrive, with any
        // casing, Distinct keeps a single entry.
        return new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(Environment.GetEnvironmentVariable).OfType<string>().Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Builds the row of quick buttons shown under the report actions; each button opens an
    /// external tool, and nothing here deletes files itself.
    /// </summary>
    private WrapPanel Access()
    {
        var buttons = new WrapPanel();
        // A local helper that captures buttons, so each call appends one styled button with its
        // own click action.
        void Add(string label, string glyph, Action open)
        {
            var button = new Button { Content = LabeledIcon(glyph, label), Margin = new Thickness(0, 0, 6, 5), Padding = new Thickness(9, 5, 9, 5) };
            // If opening a tool fails, only the exception's message is shown, and the button stays
            // usable.
            button.Click += (_, _) => { try { open(); } catch (Exception error) { MessageBox.Show(Host, error.Message, "Could not open storage tool"); } };
            buttons.Children.Add(button);
        }
        Add("Storage settings", "Glyphs/Icon_Setting.png", () => OpenUri("ms-settings:storagesense"));
        Add("Recycle Bin", "Glyphs/Icon_Trash.png", () => OpenFolder(":::{645FF040-5081-101B-9F08-00AA002F954E}"));
        Add("Startup apps", "Glyphs/Icon_Settings.png", () => OpenUri("ms-settings:startupapps"));
        Add("OneDrive files", "Glyphs/Icon_folder.png", OpenOneDriveTool);
        Add("Steam games", "Glyphs/Icon_Gear.png", OpenSteamReview);
        Add("Xbox games", "Glyphs/Icon_Gamepad.png", OpenXboxReview);
        Add("Installed apps", "Glyphs/Icon_List.png", () => OpenUri("ms-settings:appsfeatures"));
        Add("System files", "Glyphs/Icon_Gear.png", () => OpenUri("ms-settings:troubleshoot"));
        return buttons;
        // These local functions are declared after the return but are still callable from the Add
        // calls above, because local functions are in scope for the whole method.
        void OpenOneDriveTool()
        {
            var folders = DetectOneDriveRoots();
            var win = new Window { Owner = Host, Title = "OneDrive · free local space", Width = 620, Height = 330, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var panel = new StackPanel { Margin = new Thickness(16) };
            win.Content = panel;
            panel.Children.Add(Caption("For files already in OneDrive, confirm sync is complete first. In Explorer, right-click the synced files or folders and choose Free up space. This keeps the cloud copy and makes the local item online-only. For files outside OneDrive, copy them in first and verify the upload before removing the original."));
            // With no folders found, the dialog still opens, showing only the two captions.
            if (folders.Length == 0) panel.Children.Add(Caption("No configured OneDrive folder was detected. Open OneDrive in Explorer or set up sync first."));
            foreach (var path in folders)
            {
                var b = new Button { Content = path, Margin = new Thickness(0, 3, 0, 3) };
                // Each iteration captures its own path, so every button opens its own folder.
                // Errors are owned by win so they appear above the modal dialog.
                b.Click += (_, _) => { try { OpenFolder(path); } catch (Exception error) { MessageBox.Show(win, error.Message); } };
                panel.Children.Add(b);
            }
            // ShowDialog blocks until the user closes the window.
            win.ShowDialog();
        }
        void OpenSteamReview()
        {
            // The key is null when that registry path is absent, and the null-conditional read
            // then leaves steamExe null.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var steamExe = key?.GetValue("SteamExe") as string;
            const string message = "In Steam, open Library, filter to installed games, and check last played where shown. To remove a game, use Manage → Uninstall. This tool won’t infer playtime or delete game folders. Open Steam now?";
            // No is the default result, so pressing Enter or dismissing the box opens nothing.
            if (MessageBox.Show(Host, message, "Review Steam games", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // A missing SteamExe value or a stale path falls back to the steam: URI.
                if (steamExe is not null && File.Exists(steamExe)) OpenFolder(steamExe); else OpenFolder("steam://open/games");
            }
        }
        void OpenXboxReview()
        {
            const string message = "In the Xbox app, open your library, choose an installed game you no longer play, then use its menu to uninstall it. Check local saves and mods first. This tool doesn’t have reliable Xbox last-played history. Open Xbox now?";
            if (MessageBox.Show(Host, message, "Review Xbox games", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // Only a Win32Exception switches to the installed-apps settings page. Any other
                // exception reaches the handler installed by Add.
                try { OpenFolder("ms-xbox:"); }
                catch (Win32Exception) { OpenFolder("ms-settings:appsfeatures"); }
            }
        }
    }
}
