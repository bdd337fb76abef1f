/*
 * Supplies the cleaner's concrete actions and data sources. It defines the age-limited rules for
 * old logs and rebuildable caches and draws a coloured badge for each one. It reads the Recycle
 * Bin size and the Downloads location through shell32, and it lists installed games from Steam
 * manifests and Windows uninstall registrations. Execute runs the actions that are not file
 * deletions, and SilentRecycleFile sends single files to the Recycle Bin. Downloads-by-type rules
 * start as checkboxes with empty roots from AddCoverageOptions. AddCoverageRules fills in the
 * resolved Downloads folder when such a rule is selected, and IncludeCoverageFile keeps "Other
 * files" from overlapping the typed rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using static LorsaDex.RegistryWindow;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
    /// <summary>
    /// Returns the roots of ready fixed drives, such as "C:\" and "D:\". ToArray forces the query
    /// inside the try, so a failure is caught here and not later in the caller's loop. On failure
    /// it falls back to the root of Win, or "C:\" when Win has no root.
    /// </summary>
    private static IEnumerable<string> AllFixedDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .Select(d => d.Name)
                .ToArray();
        }
        catch { return [Path.GetPathRoot(Win) ?? "C:\\"]; }
    }

    /// <summary>
    /// Lazily yields one path per matching package folder and relative path. Two packages starting
    /// with prefix and two relPaths yield four paths, none checked for existence. A missing
    /// Packages folder, or an error when the enumeration starts, yields nothing.
    /// </summary>
    private static IEnumerable<string> PackageDirs(string prefix, params string[] relPaths)
    {
        var packages = Path.Combine(Local, "Packages");
        if (!Directory.Exists(packages)) yield break;
        IEnumerable<string> found;
        try { found = Directory.EnumerateDirectories(packages, prefix + "*"); }
        catch { yield break; }
        foreach (var pkg in found)
            foreach (var rel in relPaths)
                yield return Path.Combine(pkg, rel);
    }

    /// <summary>
    /// Roots are lambdas, so folder paths are computed when a rule is evaluated, not when it is
    /// built. The hour limits match the day counts in each description: 720 = 30 × 24, 336 = 14 ×
    /// 24 and 48 = 2 × 24. Patterns hold several wildcards separated by '|'.
    /// </summary>
    private IEnumerable<Rule> LogAndCacheRules()
    {
        // The third argument is the rule's Standard flag. CategoryBadge colours the title dark
        // blue when it is true and amber when it is false, as for the rollback and IIS rules.
        yield return new(4, "Windows setup — Panther logs", true, "Windows setup troubleshooting logs. Both file dates must be at least 30 days old. Default location only.", () => One(Win, "Panther"), "setupact.log|setuperr.log", 720, false, null);
        yield return new(4, "Windows setup — rollback logs", false, "Windows rollback troubleshooting logs. Both file dates must be at least 30 days old. Default location only.", () => One(Win, @"Panther\NewOs\Rollback"), "setupact.log|setuperr.log", 720, false, null);
        yield return new(4, "Windows servicing — archived CBS logs", true, "Archived component servicing diagnostics; not the active CBS log. Both file dates must be at least 30 days old. Default location only.", () => One(Win, @"Logs\CBS"), "CbsPersist_*.cab|CbsPersist_*.log", 720, false, null);
        yield return new(4, "Windows servicing — DISM backup log", true, "Previous DISM diagnostics; not the active DISM log. Both file dates must be at least 30 days old. Default location only.", () => One(Win, @"Logs\DISM"), "dism.log.bak", 720, false, null);
        // The IIS folders sit under the root of the Windows drive. If Win has no root, the empty
        // string is passed as the base instead.
        yield return new(4, "IIS — site access logs", false, "May be needed for audits, troubleshooting or retention; confirm your policy. Both file dates must be at least 30 days old. Default location only.", () => One(Path.GetPathRoot(Win) ?? "", @"inetpub\logs\LogFiles"), "u_ex*.log", 720, true, null);
        yield return new(4, "IIS — failed request traces", false, "May be needed to diagnose server errors; confirm your retention policy. Both file dates must be at least 30 days old. Default location only.", () => One(Path.GetPathRoot(Win) ?? "", @"inetpub\logs\FailedReqLogFiles"), "fr*.xml", 720, true, null);
        yield return new(4, "Node.js — npm debug logs", true, "Old npm diagnostic logs, not dependencies or projects. Both file dates must be at least 14 days old. Default location only.", () => One(Local, @"npm-cache\_logs"), "*-debug-*.log", 336, false, null);
        yield return new(4, "Ollama — rotated server logs", true, "Previous Ollama server diagnostics, not model weights or active logs. Both file dates must be at least 14 days old. Default location only.", () => One(Local, "Ollama"), "server-*.log", 336, false, "ollama");
        yield return new(4, "Ollama — rotated app logs", true, "Previous Ollama app diagnostics, not chat data or active logs. Both file dates must be at least 14 days old. Default location only.", () => One(Local, "Ollama"), "app-*.log", 336, false, "ollama app");
        // Category 3 rules target cache folders and use "*", so any file old enough under the
        // folder qualifies.
        yield return new(3, "Node.js — npx package cache", false, "Cached npx packages may need downloading again; stop npm/npx work first. Both file dates must be at least 14 days old. Default location only.", () => One(Local, @"npm-cache\_npx"), "*", 336, true, "node");
        yield return new(3, "LM Studio — web cache", true, "Rebuildable interface cache, not model weights or chats. Both file dates must be at least 2 days old. Default location only.", () => One(Roam, @"LM Studio\Cache"), "*", 48, true, "LM Studio");
        yield return new(3, "LM Studio — code cache", true, "Rebuildable interface code cache, not models or chats. Both file dates must be at least 2 days old. Default location only.", () => One(Roam, @"LM Studio\Code Cache"), "*", 48, true, "LM Studio");
        yield return new(3, "LM Studio — GPU cache", true, "Rebuildable interface GPU cache, not models or chats. Both file dates must be at least 2 days old. Default location only.", () => One(Roam, @"LM Studio\GPUCache"), "*", 48, true, "LM Studio");
        // These paths point only at the one Clipchamp package folder named here; other package
        // folders are not covered.
        yield return new(3, "Clipchamp — web cache", true, "Rebuildable web cache only, not projects or offline media. Both file dates must be at least 2 days old. Default location only.", () => One(Local, @"Packages\Clipchamp.Clipchamp_yxz26nhyzhsrt\LocalCache\Microsoft\EdgeWebView\Default\Cache"), "*", 48, true, "Clipchamp");
        yield return new(3, "Clipchamp — GPU cache", true, "Rebuildable graphics cache only, not projects or offline media. Both file dates must be at least 2 days old. Default location only.", () => One(Local, @"Packages\Clipchamp.Clipchamp_yxz26nhyzhsrt\LocalCache\Microsoft\EdgeWebView\Default\GPUCache"), "*", 48, true, "Clipchamp");
    }

    /// <summary>
    /// Builds a horizontal panel holding a 24×19 rounded badge with a short code in the rule's
    /// colour, followed by the title wrapped at 205 pixels.
    /// </summary>
    private UIElement? CategoryBadge(Rule r, string title)
    {
        // The keys must match the rule names in LogAndCacheRules character for character, including
        // the em dash. A renamed rule falls through to the empty marker and gets no badge.
        var marker = r.Name switch
        {
            "Windows setup — Panther logs" => ("SET", "#305292"), "Windows setup — rollback logs" => ("SET", "#305292"),
            "Windows servicing — archived CBS logs" => ("LOG", "#784419"), "Windows servicing — DISM backup log" => ("LOG", "#784419"),
            "IIS — site access logs" => ("IIS", "#714494"), "IIS — failed request traces" => ("IIS", "#714494"),
            "Node.js — npm debug logs" => ("NPM", "#A52B32"), "Node.js — npx package cache" => ("NPX", "#A52B32"),
            "LM Studio — web cache" => ("LM", "#255B74"), "LM Studio — code cache" => ("LM", "#255B74"), "LM Studio — GPU cache" => ("LM", "#255B74"),
            "Ollama — rotated server logs" => ("OLL", "#3E516B"), "Ollama — rotated app logs" => ("OLL", "#3E516B"),
            "Clipchamp — web cache" => ("VID", "#89407F"), "Clipchamp — GPU cache" => ("VID", "#89407F"), _ => ("", "")
        };
        // Unknown names return null rather than an empty panel.
        if (marker.Item1.Length == 0) return null;
        var badge = new Border { Background = Paint("#EDF3F8"), CornerRadius = new CornerRadius(4), Width = 24, Height = 19, Margin = new(0, 0, 7, 0), Child = new TextBlock { Text = marker.Item1, Foreground = Paint(marker.Item2), FontSize = 8, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = {
            badge,
            new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, MaxWidth = 205, VerticalAlignment = VerticalAlignment.Center, Foreground = Paint(r.Standard ? "#183047" : "#875216") }
        } };
    }

    /// <summary>
    /// With a null root the query and the empty call cover the Recycle Bins of all drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint window, string? rootPath, uint flags);

    /// <summary>
    /// Used by SilentRecycleFile to move one file into the Recycle Bin.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    /// <summary>
    /// The returned string is allocated by the shell and must be released with FreeCoTaskMem, which
    /// GetDownloads does.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, nint token, out nint path);

    // FOLDERID_Downloads: the user's Downloads folder, wherever it has been moved.
    private static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    private static (long Count, long Bytes) QueryRecycleBin()
    {
        // cbSize must hold the structure size before the call, or the shell rejects the request.
        SHQUERYRBINFO info = new() { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // Any non-zero HRESULT is reported as (0, 0), so a failed query looks like an empty bin.
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64NumItems, info.i64Size) : (0L, 0L);
    }

    private static string GetDownloads()
    {
        // Flags 0 and token 0 ask for the current user's folder. The pointer is checked as well as
        // the result before it is read.
        if (SHGetKnownFolderPath(FolderDownloads, 0, 0, out var pointer) == 0 && pointer != 0)
        {
            // The finally block frees the shell's buffer even if the string conversion throws.
            try { return Marshal.PtrToStringUni(pointer) ?? ""; }
            finally { Marshal.FreeCoTaskMem(pointer); }
        }
        // If the shell lookup fails, this falls back to the conventional profile path, which may
        // not exist.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static List<GameStorageRow> ReadGameStorage(CancellationToken token)
    {
        var rows = new List<GameStorageRow>();
        var seenSteam = new HashSet<string>();
        string? steamPath;
        // Only a SteamPath string value is used; a missing key or a value of another type leaves
        // steamPath null and skips the Steam pass.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) steamPath = key?.GetValue("SteamPath") as string;
        // Case-insensitive, so the same library written with different casing in the registry and
        // the VDF file is scanned once.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(steamPath) && Directory.Exists(steamPath))
        {
            libraries.Add(steamPath);
            var foldersFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            try
            {
                if (File.Exists(foldersFile))
                    foreach (Match match in Regex.Matches(File.ReadAllText(foldersFile), @"""path""\s+""([^""]+)"""))
                    {
                        // VDF stores backslashes doubled, so the text "D:\\SteamLibrary" becomes
                        // D:\SteamLibrary.
                        var library = match.Groups[1].Value.Replace(@"\\", @"\");
                        // Relative or missing library paths are dropped silently.
                        if (Path.IsPathFullyQualified(library) && Directory.Exists(library)) libraries.Add(library);
                    }
            }
            catch (Exception ex) when (IsIo(ex)) { }
        }
        foreach (var library in libraries)
        {
            var steamapps = Path.Combine(library, "steamapps");
            try
            {
                // Each library's steamapps folder is scanned for app manifests; a missing folder
                // or IO error skips only that library.
                foreach (var manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var text = File.ReadAllText(manifest);
                        // Returns the first quoted value after the quoted key, ignoring case. It
                        // returns an empty string when the key is absent.
                        string Get(string key) => Regex.Match(text, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
                        var appId = Get("appid");
                        var name = Get("name");
                        // A row needs a non-zero numeric appid and a name. The seenSteam check
                        // keeps a game listed in two libraries to one row.
                        if (!uint.TryParse(appId, out var id) || id == 0 || name.Length == 0 || !seenSteam.Add(appId)) continue;
                        // SizeOnDisk is in bytes and is divided by 2^30. For example, 53687091200
                        // bytes becomes 50. A missing, unparsable or zero size gives null.
                        rows.Add(new GameStorageRow("Steam", name, long.TryParse(Get("SizeOnDisk"), out var bytes) && bytes > 0 ? bytes / 1_073_741_824d : null,
                            "Steam manifest", "steam://uninstall/" + id));
                    }
                    catch (Exception ex) when (IsIo(ex)) { }
                }
            }
            catch (Exception ex) when (IsIo(ex)) { }
        }

        // Both hives in both registry views make four passes, so one registration can be seen more
        // than once. The platform|name|location key, compared case-insensitively, keeps one row
        // per entry.
        var seenRegistry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(uninstallKey);
                    if (uninstall is null) continue;
                    foreach (var subName in uninstall.GetSubKeyNames())
                    {
                        token.ThrowIfCancellationRequested();
                        using var app = uninstall.OpenSubKey(subName);
                        var name = app?.GetValue("DisplayName") as string;
                        // Entries without a DisplayName, or marked SystemComponent = 1, are
                        // skipped.
                        if (name is null || app?.GetValue("SystemComponent") is int systemComponent && systemComponent == 1) continue;
                        var location = app?.GetValue("InstallLocation") as string ?? "";
                        // The first match wins, so a location containing both \XboxGames\ and
                        // \Epic Games\ is labelled Xbox. GOG is also recognised from the subkey
                        // name. An entry matching no rule gets an empty platform and is skipped.
                        var platform = location.Contains(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) ? "Xbox (path match)" :
                            subName.StartsWith("GOG", StringComparison.OrdinalIgnoreCase) || location.Contains(@"\GOG Games\", StringComparison.OrdinalIgnoreCase) ? "GOG (registration match)" :
                            location.Contains(@"\Epic Games\", StringComparison.OrdinalIgnoreCase) ? "Epic (path match)" :
                            location.Contains(@"\EA Games\", StringComparison.OrdinalIgnoreCase) ? "EA (path match)" :
                            location.Contains(@"\Ubisoft Game Launcher\games\", StringComparison.OrdinalIgnoreCase) ? "Ubisoft (path match)" : "";
                        if (platform.Length == 0 || !seenRegistry.Add(platform + "|" + name + "|" + location)) continue;
                        // EstimatedSize is in kilobytes, so dividing by 1,048,576 gives gigabytes;
                        // 10485760 becomes 10. These rows open the Settings apps page rather than
                        // a per-game uninstaller.
                        rows.Add(new GameStorageRow(platform, name, app?.GetValue("EstimatedSize") is int size && size > 0 ? size / 1_048_576d : null,
                            "Windows registration", "ms-settings:appsfeatures"));
                    }
                }
                catch (Exception ex) when (IsIo(ex)) { }
            }
        return rows;
    }

    /// <summary>
    /// Dispatches on Rule.Action. An action not listed here does nothing and returns normally.
    /// </summary>
    private async Task Execute(Item i, CancellationToken token)
    {
        if (i.Rule.Action == "bin")
        {
            // Flags 7 combine no confirmation, no progress UI and no sound. The Host window handle
            // makes that window the owner of any shell UI.
            var result = SHEmptyRecycleBin(new WindowInteropHelper(Host).Handle, null, 7);
            // Besides success, the 0x8000FFFF result is also accepted as completion; every other
            // code becomes an IOException.
            if (result != 0 && result != unchecked((int)0x8000FFFF))
                throw new IOException($"Windows returned 0x{result:X8} while emptying the Recycle Bin.");
            binSummary = "Recycle Bin emptied.";
        }
        else if (i.Rule.Action == "onedrive")
        {
            if (string.IsNullOrWhiteSpace(i.Target)) throw new IOException("No OneDrive root specified.");
            // The Progress instance posts each message to the context it was created on before
            // updating the status text.
            var progress = new Progress<string>(msg => status.Text = msg);
            await MakeOneDriveRootOnlineOnlyAsync(i.Target, progress, token);
        }
        else if (i.Rule.Action == "games")
        {
            if (string.IsNullOrWhiteSpace(i.Target)) throw new IOException("No uninstaller target available.");
            Process.Start(new ProcessStartInfo(i.Target) { UseShellExecute = true });
        }
        else if (i.Rule.Action == "clipboard")
        {
            Clipboard.Clear();
        }
        else if (i.Rule.Action is "reg_runmru" or "reg_regedit" or "reg_rdp")
        {
            ClearRegistryHistory(i.Rule.Action);
        }
        else if (i.Rule.Action == "dns")
        {
            // ipconfig is taken from the system directory rather than found through PATH, and it
            // runs without a console window.
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns") { UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(start) ?? throw new IOException("Could not start ipconfig.");
            // Cancelling the token stops the wait but does not end the ipconfig process.
            await process.WaitForExitAsync(token);
            if (process.ExitCode != 0)
                throw new IOException($"ipconfig /flushdns exited with code {process.ExitCode} (try running as Administrator).");
        }
    }

    /// <summary>
    /// Moves one file to the Recycle Bin with no prompts or error dialogs, and turns any failure
    /// into an IOException.
    /// </summary>
    private static void SilentRecycleFile(string path)
    {
        // pFrom is a list of null-terminated names ended by an extra null, so a single path needs
        // the double terminator. FOF_ALLOWUNDO is what sends the file to the Recycle Bin instead
        // of deleting it.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = 3, // FO_DELETE
            pFrom = path + "\0\0",
            fFlags = 0x0454 // FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
        };
        var result = SHFileOperation(ref op);
        // A zero result with fAnyOperationsAborted set still throws, with the message "Operation
        // aborted by Windows."
        if (result != 0 || op.fAnyOperationsAborted)
        {
            var reason = result switch
            {
                5 => "Access denied (insufficient permissions).",
                2 => "File not found.",
                32 => "File is in use by another process.",
                _ => op.fAnyOperationsAborted ? "Operation aborted by Windows." : $"Windows shell error 0x{result:X} (file may be locked or protected).",
            };
            throw new IOException(reason);
        }
    }

    /// <summary>
    /// Returns false for any rule whose name is not "Downloads — " plus a DownloadTypes label,
    /// leaving that rule untouched. For a matching rule it adds a copy with resolved roots and
    /// returns true.
    /// </summary>
    private bool AddCoverageRules(List<Rule> selected, Rule rule)
    {
        var index = Array.FindIndex(DownloadTypes, x => rule.Name == "Downloads — " + x.Label);
        if (index < 0) return false;
        var download = GetDownloads();
        // A Downloads folder that is inaccessible, or that resolves to a drive root, is refused.
        // For example, "D:\" trims to "D:", which equals its root.
        if (!SafeDir(download, true) || string.Equals(download.TrimEnd('\\'), Path.GetPathRoot(download)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Downloads is not an accessible local folder.");
        // Rules are created with empty Roots. The real Downloads folder is resolved only when the
        // rule is selected, so a moved Downloads folder is picked up at analysis time; only its
        // top level is scanned.
        selected.Add(rule with { Roots = () => Fixed(download), Pattern = DownloadTypes[index].Pattern, Deep = false });
        // The copy made with `with` gets the current pattern from DownloadTypes and turns off
        // Deep; the registered rule keeps its empty Roots.
        return true;
    }

    /// <summary>
    /// Rules other than "Downloads — Other files" keep every file. That rule drops any file
    /// matching a pattern of another type, ignoring case, so report.PDF is excluded when a type
    /// lists *.pdf, while a name with no extension stays.
    /// </summary>
    private static bool IncludeCoverageFile(Rule rule, string path)
    {
        if (rule.Name != "Downloads — Other files") return true;
        var name = Path.GetFileName(path);
        return !DownloadTypes.Where(x => x.Label != "Other files").SelectMany(x => x.Pattern.Split('|')).Any(x => FileSystemName.MatchesSimpleExpression(x, name, true));
    }

    /// <summary>
    /// Creates one category-7 checkbox and rule per DownloadTypes entry and registers each pair in
    /// rules. The options go into a section inserted at the top of choices[7].
    /// </summary>
    private void AddCoverageOptions()
    {
        var options = new StackPanel();
        foreach (var type in DownloadTypes)
        {
            var label = type.Label;
            var pattern = type.Pattern;
            var impact = "Targets actual " + label.ToLowerInvariant() + " in Downloads, not browser history. Top-level files only. Review each file before moving it to the Recycle Bin.";
            // A pattern of "*.zip|*.rar" produces "Extensions: .zip, .rar.".
            if (label == "Other files") impact += " Includes files with unlisted extensions or no extension.";
            else impact += " Extensions: " + string.Join(", ", pattern.Split('|').Select(x => x.TrimStart('*'))) + ".";
            // Roots is empty here; AddCoverageRules supplies the Downloads folder when the rule is
            // selected.
            var rule = new Rule(7, "Downloads — " + label, false, impact, () => [], pattern);
            var box = new CheckBox { Content = new TextBlock { Text = "Delete " + label.ToLowerInvariant() + " · Advanced", TextWrapping = TextWrapping.Wrap }, Background = Brushes.Transparent, Padding = new(0, 4, 0, 4) };
            QuickTip(box, impact);
            options.Children.Add(box);
            rules.Add((rule, box));
            box.Checked += (_, _) =>
            {
                // Skips the prompt during bulk updates.
                if (bulkUpdating) return;
                // The prompt defaults to No, and any answer but Yes unticks the box. That raises
                // Unchecked, which invalidates the report a second time.
                if (MessageBox.Show(Host, impact + "\n\nInclude in analysis?", rule.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) box.IsChecked = false;
                InvalidateReport();
            };
            box.Unchecked += (_, _) => { if (!bulkUpdating) InvalidateReport(); };
        }
        choices[7].Children.Insert(0, Section("Downloads by file type", options, true));
    }

    /// <summary>
    /// Shows a wrapped tooltip, at most 365 pixels wide, after 120 ms. It stays up for 20 seconds
    /// and also appears on disabled controls.
    /// </summary>
    private static void QuickTip(FrameworkElement element, string explanation)
    {
        element.ToolTip = new ToolTip { Content = new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, MaxWidth = 365 } };
        ToolTipService.SetInitialShowDelay(element, 120);
        ToolTipService.SetBetweenShowDelay(element, 300);
        ToolTipService.SetShowDuration(element, 20000);
        ToolTipService.SetShowOnDisabled(element, true);
    }
}
