/*
 * Defines the cleanup rules and turns them into a list of files the user can pick from. Catalog
 * yields the rules. ScanRule walks each rule's root folders, using SafeDir to screen directories
 * and Inspect to screen files, and records every accepted path in a seen set shared across calls.
 * AddGroup then builds one section per rule in lists, keyed by the rule's group number. It also
 * appends each item to results, paired with the checkbox that decides it. Rules that carry an
 * Action have no roots here, so scanning finds no files for them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Linq;
using static LorsaDex.RegistryWindow;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
    /// <summary>
    /// Lazy iterator: each enumeration builds fresh Rule values. The root lambdas run only when a
    /// rule is scanned, so paths are resolved at scan time rather than when the catalog is listed.
    /// The first argument is the group number that AddGroup uses to index lists.
    /// </summary>
    IEnumerable<Rule> Catalog()
    {
        // Action rules return no roots, so ScanRule yields nothing for them. AddGroup gives "bin"
        // and "onedrive" sections the all-toggle flag when they have items.
        yield return new(0, "Empty Recycle Bin", true, "Analyzes Recycle Bin size and item count. Unticked by default in the report; ticking it permanently empties the Recycle Bin.", () => [], "*", 0, true, Action: "bin");
        // The 48 is in hours. Inspect requires both the creation time and the last-write time to
        // be at least that old, so a file created 72 hours ago but written 10 hours ago is kept.
        yield return new(1, "User temporary files", true, "Only files created and modified at least 48 hours ago are included.", () => One(Local, "Temp"), "*", 48, true);
        yield return new(1, "Windows temporary files", true, "Only files created and modified at least 48 hours ago; locked files are skipped.", () => One(Win, "Temp"), "*", 48, true);
        yield return new(1, "DirectX shader cache", true, "Games may take longer to rebuild shaders on next launch.", () => One(Local, @"D3DSCache"), "*", 0, true);
        yield return new(1, "Explorer thumbnails & icon cache", true, "Explorer recreates thumbnail and icon previews automatically; locked files are skipped.", () => One(Local, @"Microsoft\Windows\Explorer"), "thumbcache_*.db|iconcache_*.db");
        yield return new(1, "Windows Font cache", true, "Rebuildable Windows font cache files; locked files are skipped.", () => One(Win, @"ServiceProfiles\LocalService\AppData\Local\FontCache").Concat(One(Local, "FontCache")), "*", 0, true);
        yield return new(1, "Windows Update download cache", false, "Old Windows Update installer downloads. Active updates may need to re-download; locked files are skipped.", () => One(Win, @"SoftwareDistribution\Download"), "*", 48, true);
        // 336 hours is 14 × 24, the 14 days named in the description. The same value on later
        // rules means the same 14-day cutoff.
        yield return new(1, "Windows Prefetch cache (14+ days)", false, "Old app launch prefetch hints older than 14 days. Windows rebuilds them automatically; requires administrator rights.", () => One(Win, "Prefetch"), "*.pf", 336);
        yield return new(1, "Recent items shortcuts", false, "Removes recent-document shortcuts, not the actual documents.", () => One(Roam, @"Microsoft\Windows\Recent"), "*.lnk");
        yield return new(1, "Explorer Jump Lists", false, "May remove pinned and recent Taskbar items together.", () => One(Roam, @"Microsoft\Windows\Recent\AutomaticDestinations").Concat(One(Roam, @"Microsoft\Windows\Recent\CustomDestinations")), "*.automaticDestinations-ms|*.customDestinations-ms");
        yield return new(1, "Clear current clipboard", false, "Current clipboard content will be lost. Clipboard history and cloud clipboard are not cleared.", () => [], "*", 0, true, Action: "clipboard");
        yield return new(1, "Flush DNS resolver cache", false, "Clears cached DNS responses; does not free meaningful disk space. Windows may require elevation.", () => [], "*", 0, true, Action: "dns");

        var browsers = new[] { ("Chrome", @"Google\Chrome\User Data", "chrome"), ("Edge", @"Microsoft\Edge\User Data", "msedge"), ("Brave", @"BraveSoftware\Brave-Browser\User Data", "brave") };
        // root is declared inside the loop, so each iteration's lambdas capture their own browser
        // folder; hoisting it out would make every browser's rules share one path.
        foreach (var (name, d, proc) in browsers)
        {
            var root = Path.Combine(Local, d);
            // Each listed cache subfolder is expanded through Profiles and the results are
            // flattened into a single root sequence for the rule.
            yield return new(2, $"{name} web/code/GPU/Service Worker cache", true, "Rebuildable browser caches (Cache, Code Cache, GPUCache, DawnCache, GrShaderCache, Service Worker CacheStorage). Pages may load slightly slower on the next visit.", () => new[] { "Cache", "Code Cache", "GPUCache", "DawnCache", "GrShaderCache", @"Service Worker\CacheStorage" }.SelectMany(x => Profiles(root, x)), "*", 0, true, proc);
            yield return new(2, $"{name} browsing & download history", false, "Removes browsing and download history databases (close browser first). Does not delete downloaded files.", () => Profiles(root, ""), "History|History-journal|Visited Links", 0, false, proc);
            // Cookie files are looked for both under each profile's Network folder and in the
            // profile folder itself, since the two sequences are concatenated.
            yield return new(2, $"{name} cookies & site data", false, "Signs you out of websites and clears site preferences (close browser first).", () => Profiles(root, "Network").Concat(Profiles(root, "")), "Cookies|Cookies-journal", 0, false, proc);
            yield return new(2, $"{name} session files", false, "Previous tabs and windows may not reopen (close browser first).", () => Profiles(root, @"Sessions"), "Session_*|Tabs_*", 0, false, proc);
        }
        yield return new(2, "Firefox web, startup & thumbnail cache", true, "Rebuildable Firefox caches (cache2, startupCache, thumbnails). Pages may be slower on the next visit.", () => new[] { "cache2", "startupCache", "thumbnails" }.SelectMany(x => Profiles(Path.Combine(Local, @"Mozilla\Firefox\Profiles"), x)), "*", 0, true, "firefox");
        yield return new(2, "Firefox cookies", false, "Signs you out of websites in Firefox (close Firefox first).", () => Profiles(Path.Combine(Roam, @"Mozilla\Firefox\Profiles"), ""), "cookies.sqlite|cookies.sqlite-wal|cookies.sqlite-shm", 0, false, "firefox");
        yield return new(2, "Firefox session backups", false, "Removes previous tab session restore backups (close Firefox first).", () => Profiles(Path.Combine(Roam, @"Mozilla\Firefox\Profiles"), "sessionstore-backups"), "*", 0, false, "firefox");
        yield return new(3, "Adobe Acrobat Reader cache", true, "Supported Reader DC cache and thumbnails; previews are rebuilt automatically.", () => One(Local, @"Adobe\Acrobat\DC\Cache").Concat(One(Local, @"Adobe\Acrobat\DC\ThumbCache")), "*", 0, true, "AcroRd32");
        // A rule may span several base folders; each One result is concatenated, and roots that
        // don't exist are dropped later by SafeDir.
        yield return new(3, "NVIDIA shader cache", true, "Games may take longer to rebuild shaders (includes DXCache, GLCache, and LocalLow PerDriverVersion).", () => One(Local, @"NVIDIA\DXCache").Concat(One(Local, @"NVIDIA\GLCache")).Concat(One(LocalLow, @"NVIDIA\PerDriverVersion\DXCache")).Concat(One(LocalLow, @"NVIDIA\DXCache")).Concat(One(ProgramData, @"NVIDIA Corporation\NV_Cache")), "*", 0, true);
        yield return new(3, "AMD shader cache", true, "Games may take longer to rebuild shaders (DxCache, DxcCache, GLCache).", () => One(Local, @"AMD\DxCache").Concat(One(Local, @"AMD\DxcCache")).Concat(One(Local, @"AMD\GLCache")), "*", 0, true);
        yield return new(3, "Steam web cache", true, "Steam store and community pages may load more slowly on next launch.", () => One(Local, @"Steam\htmlcache"), "*", 0, true, "steam");
        yield return new(3, "Cursor editor cache", true, "Rebuildable interface cache (Cache, Code Cache, GPUCache, CachedData, DawnCache); not code or settings.", () => new[] { "Cache", "Code Cache", "GPUCache", "CachedData", "DawnCache" }.SelectMany(x => One(Roam, Path.Combine("Cursor", x))), "*", 0, true, "Cursor");
        yield return new(3, "VS Code editor cache", true, "Rebuildable VS Code interface cache; does not touch extensions, workspaces, or settings.", () => new[] { "Cache", "Code Cache", "GPUCache", "CachedData", "DawnCache" }.SelectMany(x => One(Roam, Path.Combine("Code", x))), "*", 0, true, "Code");
        yield return new(3, "Microsoft Teams cache", true, "Rebuildable Teams web and GPU cache; does not remove messages or sign-in.", () => new[] { "Cache", "Code Cache", "GPUCache" }.SelectMany(x => One(Local, Path.Combine(@"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\EBWebView\Default", x))).Concat(One(Roam, @"Microsoft\Teams\Cache")), "*", 0, true);
        yield return new(3, "Discord cache", true, "Rebuildable Discord media and interface cache; does not remove chats or sign-in.", () => new[] { "Cache", "Code Cache", "GPUCache" }.SelectMany(x => One(Roam, Path.Combine("discord", x))), "*", 0, true, "Discord");
        yield return new(3, "Python pip package cache", false, "Cached pip wheels and downloads older than 14 days; pip will re-download if needed.", () => One(Local, @"pip\cache"), "*", 336, true);
        yield return new(3, "Node.js npm package cache", false, "Cached npm tarballs older than 14 days; npm will re-download if needed.", () => One(Local, @"npm-cache\_cacache"), "*", 336, true, "node");
        yield return new(3, "Microsoft Office document cache (14+ days)", false, "Old Office File Cache items older than 14 days; close Office apps first.", () => One(Local, @"Microsoft\Office\16.0\OfficeFileCache"), "*", 336, true);
        yield return new(3, "Spotify streaming cache", false, "Rebuildable Spotify offline/streaming cache; songs will re-buffer on next play.", () => One(Local, @"Spotify\Storage").Concat(One(Local, @"Spotify\Data")), "*", 0, true, "Spotify");

        yield return new(4, "User crash dumps & Windows minidumps", false, "Removes user crash dumps and Windows minidumps older than 14 days used to diagnose failures.", () => One(Local, "CrashDumps").Concat(One(Win, "Minidump")), "*.dmp", 336);
        yield return new(4, "Archived Windows error reports", false, "Removes archived Windows Error Reporting diagnostics (system and user).", () => One(ProgramData, @"Microsoft\Windows\WER\ReportArchive").Concat(One(ProgramData, @"Microsoft\Windows\WER\ReportQueue")).Concat(One(Local, @"Microsoft\Windows\WER\ReportArchive")), "*", 0, true);
        yield return new(4, "Windows Defender scan history (14+ days)", false, "Old Defender scan result logs older than 14 days; does not remove quarantine or definitions.", () => One(ProgramData, @"Microsoft\Windows Defender\Scans\History\Results\Resource").Concat(One(ProgramData, @"Microsoft\Windows Defender\Scans\History\Service")), "*", 336, true);

        yield return new(5, "Move OneDrive to cloud (online-only)", true, "Requests Windows OneDrive to dehydrate the whole synced drive to online-only to save disk space. Unticked by default in the report; wait for sync to finish before running.", () => [], "*", 0, true, Action: "onedrive");
        yield return new(5, "OneDrive diagnostic logs (14+ days)", true, "Old OneDrive telemetry and sync diagnostic logs older than 14 days; does not touch synced files.", () => One(Local, @"Microsoft\OneDrive\logs"), "*.odl|*.odlgz|*.aodl|*.log", 336, true);

        yield return new(6, "Installed games (Steam, Xbox, GOG, Epic, EA, Ubisoft)", true, "Lists installed games and estimated sizes in the analysis report. All games are unticked by default until you select them to launch their uninstaller.", () => [], "*", 0, true, Action: "games");

        // 2160 hours is 90 × 24, matching the 90-day cutoff in the description. Like the other
        // group 7 rules, its root lambda returns nothing as written here.
        yield return new(7, "Old files in Downloads (90+ days)", false, "Targets top-level files in Downloads created and modified at least 90 days ago. Review before moving to Recycle Bin.", () => [], "*", 2160);
        yield return new(7, "Downloads — custom extensions", false, "Targets top-level files in Downloads matching the extensions in Custom rule settings.", () => [], "*");
        // ScanRule recognises this rule by the "Large files" name prefix to apply its 100 MiB
        // minimum, so renaming it silently drops that size filter.
        yield return new(7, "Large files in Downloads (100+ MiB)", false, "Targets top-level files in Downloads that are at least 100 MiB.", () => [], "*");
        yield return new(7, "Custom folder rule", false, "Targets top-level files in the folder and extensions configured under Custom rule settings.", () => [], "*");
    }
    /// <summary>
    /// Exception filter for the file-system failures the scan counts and skips. Anything else,
    /// including OperationCanceledException, propagates.
    /// </summary>
    static bool IsIo(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;
    /// <summary>
    /// Returns true only for an existing directory that is not a link, reparse point or offline
    /// entry. With requireFixed, its drive must also be a fixed drive.
    /// </summary>
    static bool SafeDir(string path, bool requireFixed = false)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        var info = new DirectoryInfo(path);
        // Rejecting links and reparse points keeps the walk from following junctions into other
        // trees or looping back into a parent.
        if (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Attributes.HasFlag(FileAttributes.Offline)) return false;
        if (requireFixed)
        {
            var root = Path.GetPathRoot(info.FullName);
            // A missing root or any drive type other than Fixed, such as removable or network,
            // fails the check.
            if (string.IsNullOrEmpty(root) || new DriveInfo(root).DriveType != DriveType.Fixed) return false;
        }
        return true;
    }
    /// <summary>
    /// Converts a user-typed extension list into the '|'-separated wildcard form used by
    /// Rule.Pattern. For example, "pdf; .zip,*.PDF ZIP" becomes "*.pdf|*.zip". Duplicates are
    /// removed ignoring case, and the first spelling seen is kept.
    /// </summary>
    static string ParseExtensions(string raw)
    {
        // Semicolons, commas and spaces all separate entries. Each entry is normalised so that
        // "pdf", ".pdf" and "*.pdf" all become "*.pdf".
        var values = raw.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(x => x.StartsWith("*.", StringComparison.Ordinal) ? x : x.StartsWith('.') ? "*" + x : "*." + x)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An input that yields no entries is reported as an IOException, the same exception family
        // that IsIo recognises.
        if (values.Length == 0) throw new IOException("Specify at least one file extension.");
        return string.Join("|", values);
    }
    /// <summary>
    /// Returns null when the file should not be offered, otherwise an Item carrying its size and
    /// its local creation and write times.
    /// </summary>
    static Item? Inspect(Rule r, string file, DateTime now)
    {
        var info = new FileInfo(file);
        // Files that vanished since enumeration, links, reparse points and offline (cloud
        // placeholder) files are skipped before any size is read.
        if (!info.Exists || info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.Attributes.HasFlag(FileAttributes.Offline)) return null;
        // The | binds tighter than &&, so this reads !Hidden && (hidden flag | system flag). When
        // the rule's Hidden flag is false, a file with either attribute is skipped.
        if (!r.Hidden && info.Attributes.HasFlag(FileAttributes.Hidden) | info.Attributes.HasFlag(FileAttributes.System)) return null;
        // Ages are measured in UTC against one shared now. Both timestamps must pass, and Hours ==
        // 0 disables the age test.
        if (r.Hours > 0 && ((now - info.CreationTimeUtc).TotalHours < r.Hours || (now - info.LastWriteTimeUtc).TotalHours < r.Hours)) return null;
        return new Item(r, info.FullName, info.Length, info.CreationTime, info.LastWriteTime, null, true);
    }
    /// <summary>
    /// Walks the rule's roots and returns the accepted files. errors counts per-file and
    /// per-directory I/O failures, and capped reports that the 2000-item limit stopped the walk
    /// early. seen is shared across rules, so a path is claimed only by the first rule that accepts
    /// it.
    /// </summary>
    static List<Item> ScanRule(Rule r, HashSet<string> seen, CancellationToken token, out int errors, out bool capped)
    {
        errors = 0;
        capped = false;
        var collected = new List<Item>();
        // Roots that fail SafeDir never enter the stack. The walk uses an explicit stack, so deep
        // trees don't grow the call stack.
        var now = DateTime.UtcNow; var stack = new Stack<string>(r.Roots().Where(p => SafeDir(p, true)));
        while (stack.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var current = stack.Pop();
            try
            {
                // Children are pushed unchecked, so each popped directory is re-screened here;
                // this is where a junction found during descent gets rejected.
                if (!SafeDir(current, true)) continue;
                // Subdirectories are pushed only for deep rules. Being last-in first-out, the most
                // recently pushed child is walked next.
                if (r.Deep) foreach (var child in Directory.EnumerateDirectories(current)) { token.ThrowIfCancellationRequested(); stack.Push(child); }
                foreach (var file in Directory.EnumerateFiles(current))
                {
                    token.ThrowIfCancellationRequested();
                    // Patterns are split on '|' and matched against the file name only, ignoring
                    // case. For example, "thumbcache_*.db|iconcache_*.db" matches
                    // "THUMBCACHE_256.db".
                    if (!IncludeCoverageFile(r, file) || !r.Pattern.Split('|').Any(p => FileSystemName.MatchesSimpleExpression(p, Path.GetFileName(file), true))) continue;
                    // seen.Add runs only after the file passes Inspect and the size test, so a
                    // file rejected here is still available to later rules. 100L * 1024 * 1024 is
                    // 104,857,600 bytes.
                    try { var item = Inspect(r, file, now); if (item is not null && (!r.Name.StartsWith("Large files", StringComparison.Ordinal) || item.Bytes >= 100L * 1024 * 1024) && seen.Add(file)) collected.Add(item); }
                    catch (Exception ex) when (IsIo(ex)) { errors++; }
                    // The check runs after every file, so the list never exceeds 2000 items.
                    // Returning here abandons any directories still on the stack.
                    if (collected.Count == 2000) { capped = true; return collected; }
                }
            }
            catch (Exception ex) when (IsIo(ex)) { errors++; }
        }
        return collected;
    }
    /// <summary>
    /// Builds the UI section for one rule and registers every item in results. Non-action rules
    /// with more than five items collapse to a single checkbox, while all other rules get one
    /// checkbox per item.
    /// </summary>
    void AddGroup(Rule r, List<Item> items, string? note = null)
    {
        var body = new StackPanel();
        if (!string.IsNullOrWhiteSpace(note)) body.Children.Add(Caption(note, 13));
        // The placeholder appears only when there is neither an item nor a note to show.
        if (items.Count == 0 && string.IsNullOrWhiteSpace(note)) body.Children.Add(Caption("No matching items found.", 13));
        var groupBytes = items.Sum(i => i.Bytes);
        // Action rules never collapse, so each of their items keeps its own row even when there
        // are many, such as a list of games.
        if (r.Action == null && items.Count > 5)
        {
            // Its initial state comes from the first item's DefaultChecked, so the group assumes
            // all items share that default.
            var all = new CheckBox
            {
                Content = new TextBlock { Text = $"Select all {items.Count:N0} files ({FormatSize(groupBytes)})", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                IsChecked = items[0].DefaultChecked,
                Margin = new Thickness(0, 2, 0, 6)
            };
            // While bulkUpdating is set, both handlers skip UpdateTotals, so a batch of checkbox
            // changes doesn't recompute totals for every box.
            all.Checked += (_, _) => { if (!bulkUpdating) UpdateTotals(); };
            all.Unchecked += (_, _) => { if (!bulkUpdating) UpdateTotals(); };
            body.Children.Add(all);
            // Every item is paired with the same group checkbox, so that one box decides all of
            // the rule's files.
            foreach (var item in items) results.Add((item, all));
            // One-click: file rows hidden; only top 5 preview text
            body.Children.Add(Caption("Largest items (top 5):", 13));
            // The preview is sorted by size, largest first. For example, with 8 items the five
            // largest are listed and the caption below says "…and 3 more".
            foreach (var item in items.OrderByDescending(i => i.Bytes).Take(5))
                body.Children.Add(new TextBlock
                {
                    Text = $"• {item.Path} ({FormatSize(item.Bytes)})",
                    Foreground = Paint("#475569"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 1, 0, 1)
                });
            body.Children.Add(Caption($"…and {items.Count - 5:N0} more file(s) controlled by the subcategory checkbox above.", 13));
        }
        else
        {
            foreach (var item in items)
            {
                // Path-less zero-byte items are shown as "Action", which covers action rows that
                // carry no size; an empty file still shows its size.
                var sizeText = item.Path is not null || item.Bytes > 0 ? FormatSize(item.Bytes) : "Action";
                // Action items have no path, so their rule's name is shown instead; a game or a
                // OneDrive folder carries its own name there.
                var label = item.Path is null ? $"{item.Rule.Name} ({sizeText})" : $"{item.Path} ({sizeText})";
                var box = new CheckBox { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, IsChecked = item.DefaultChecked, Margin = new Thickness(0, 2, 0, 2) };
                box.Checked += (_, _) => { if (!bulkUpdating) UpdateTotals(); }; box.Unchecked += (_, _) => { if (!bulkUpdating) UpdateTotals(); }; body.Children.Add(box); results.Add((item, box));
            }
        }
        string title = $"{r.Name} — {items.Count:N0} item(s), {FormatSize(groupBytes)}";
        // Only non-empty "bin" and "onedrive" sections pass true as the last argument to Section.
        bool allToggle = items.Count > 0 && (r.Action is "bin" or "onedrive");
        // lists is indexed by the rule's group number, so every Group value in Catalog must have a
        // matching panel.
        lists[r.Group].Children.Add(Section(title, body, allToggle));
    }
}
