using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Win32;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
    private async Task RunAsync(Func<CancellationToken, Task> job)
    {
        // Only one job runs at a time; the options stay locked meanwhile, so the report always
        // matches the options it was made from.
        if (current is not null) return;
        using var cts = new CancellationTokenSource();
        current = cts;
        scan.IsEnabled = clean.IsEnabled = repSelectStd.IsEnabled = repUnselectAll.IsEnabled = false;
        options.IsEnabled = optSelectStd.IsEnabled = optUnselectAll.IsEnabled = false;
        stopProgress.IsEnabled = cancel.IsEnabled = true;
        try { await job(cts.Token); }
        catch (OperationCanceledException) { status.Text = "Operation canceled. The report shows what was done so far."; }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            // Clearing current before UpdateTotals lets Clean and the report buttons follow the
            // new state.
            current = null;
            scan.IsEnabled = options.IsEnabled = optSelectStd.IsEnabled = optUnselectAll.IsEnabled = true;
            stopProgress.IsEnabled = cancel.IsEnabled = false;
            UpdateTotals();
        }
    }

    private Task Analyze() => RunAsync(async token =>
    {
        foreach (var groupItems in lists) groupItems.Children.Clear();
        results.Clear();
        var ticked = rules.Where(x => x.box.IsChecked == true).Select(x => x.rule).ToArray();
        if (ticked.Length == 0) { status.Text = "Select at least one cleaning option, then analyze."; return; }
        // One seen set serves every rule, so a file listed by an earlier rule is not listed again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        progress.Value = 0; progress.Maximum = ticked.Length;
        foreach (var rule in ticked)
        {
            token.ThrowIfCancellationRequested();
            status.Text = $"Analyzing {progress.Value + 1:N0}/{ticked.Length:N0}: {rule.Name}...";
            // An IO failure of one rule, such as an unusable folder or an empty extension list,
            // becomes its note and the other rules go on.
            try
            {
                if (rule.Action is not null)
                {
                    var (items, note) = await ActionItems(rule, token);
                    AddGroup(rule, items, note);
                }
                else
                {
                    var selected = new List<Rule>();
                    var resolved = AddCoverageRules(selected, rule) ? selected[0] : Resolve(rule);
                    var (items, errors, capped) = await Task.Run(() => (ScanRule(resolved, seen, token, out var errors, out var capped), errors, capped), token);
                    var notes = new List<string>();
                    if (capped) notes.Add("Only the first 2,000 matching files are listed; analyze again after cleaning to see more.");
                    if (errors > 0) notes.Add($"{errors:N0} file(s) or folder(s) could not be read and were skipped.");
                    AddGroup(resolved, items, string.Join(" ", notes));
                }
            }
            catch (Exception ex) when (IsIo(ex)) { AddGroup(rule, [], ex.Message); }
            progress.Value++;
            UpdateTotals();
        }
        status.Text = $"Analysis complete: {results.Count:N0} item(s), {FormatSize(results.Sum(x => x.item.Bytes))}, from {ticked.Length:N0} option(s). Review the report, then clean.";
    });

    /// <summary>
    /// Gives the group-7 catalog rules their folder and file types from Custom rule settings;
    /// like the texts say, only the top level of the folder is scanned. Other rules stay as
    /// they are.
    /// </summary>
    private Rule Resolve(Rule rule)
    {
        // The text boxes are read here, on the UI thread, before the scan moves off it.
        var custom = folder.Text.Trim();
        return rule.Name switch
        {
            "Old files in Downloads (90+ days)" or "Large files in Downloads (100+ MiB)" => rule with { Roots = () => Fixed(GetDownloads()), Deep = false },
            "Downloads — custom extensions" => rule with { Roots = () => Fixed(GetDownloads()), Pattern = ParseExtensions(extensions.Text), Deep = false },
            "Custom folder rule" => rule with { Roots = () => Fixed(custom), Pattern = ParseExtensions(customExt.Text), Deep = false },
            _ => rule
        };
    }

    /// <summary>
    /// The report items of an action rule; they have no path, and the Recycle Bin, the games and
    /// the OneDrive folders stay unticked.
    /// </summary>
    private static async Task<(List<Item> Items, string? Note)> ActionItems(Rule rule, CancellationToken token)
    {
        static Item ActionItem(Rule r, long bytes = 0, string? target = null, bool ticked = true) => new(r, null!, bytes, default, default, target, ticked);
        switch (rule.Action)
        {
            case "bin":
                var (count, bytes) = await Task.Run(QueryRecycleBin, token);
                return ([ActionItem(rule, bytes, ticked: false)], $"{count:N0} item(s) in the Recycle Bin.");
            case "games":
                // GameStorageRow sizes are in GiB; a game of unknown size shows as an action.
                var games = await Task.Run(() => ReadGameStorage(token), token);
                return (games.Select(g => ActionItem(rule with { Name = $"{g.Store} · {g.Name}" }, g.GiB is double gib ? (long)(gib * 1_073_741_824) : 0, g.Target, false)).ToList(),
                    games.Count > 0 ? "Ticking a game opens its uninstaller; nothing is deleted here." : null);
            case "onedrive":
                return (DetectOneDriveRoots().Select(root => ActionItem(rule with { Name = $"{rule.Name} — {root}" }, 0, root, false)).ToList(), null);
            default:
                return ([ActionItem(rule)], null);
        }
    }

    private async Task Apply()
    {
        var selected = results.Where(x => x.box.IsChecked == true).Select(x => x.item).ToArray();
        // Totals and button states stay as they were when cleaning began, until it ends.
        cleaningInProgress = true;
        binSummary = null;
        try
        {
            await RunAsync(async token =>
            {
                int files = 0, actions = 0;
                long bytes = 0;
                var failures = new List<string>();
                progress.Value = 0; progress.Maximum = Math.Max(1, selected.Length);
                foreach (var item in selected)
                {
                    // Stop takes effect between items, so an item already being removed completes.
                    if (token.IsCancellationRequested) break;
                    var name = item.Rule.Action is null ? item.Path : item.Rule.Name;
                    status.Text = $"Cleaning {progress.Value + 1:N0}/{selected.Length:N0}: {name}";
                    try
                    {
                        // Files are recycled off the UI thread; actions run on it, since the
                        // clipboard and the window handle need it.
                        if (item.Rule.Action is null) { await Task.Run(() => SilentRecycleFile(item.Path)); files++; bytes += item.Bytes; }
                        else { await Execute(item, token); actions++; }
                    }
                    catch (OperationCanceledException) { break; }
                    // One item's failure is counted and the others go on.
                    catch (Exception ex) { failures.Add($"{name}: {ex.Message}"); }
                    progress.Value++;
                }
                InvalidateReport();
                status.Text = $"{(token.IsCancellationRequested ? "Stopped" : "Cleaning finished")}: {files:N0} file(s), {FormatSize(bytes)}, moved to the Recycle Bin · {actions:N0} action(s) run · {failures.Count:N0} failed. {binSummary}"
                    + string.Concat(failures.Take(5).Select(f => "\n" + f)) + (failures.Count > 5 ? $"\n…and {failures.Count - 5:N0} more." : "");
                RefreshDriveInfo();
            });
        }
        finally
        {
            cleaningInProgress = false;
            UpdateTotals();
        }
    }

    /// <summary>
    /// Marks every file and folder under the root online-only with Windows' unpinned attribute;
    /// OneDrive then frees the local copies while keeping them in the cloud.
    /// </summary>
    private static async Task MakeOneDriveRootOnlineOnlyAsync(string root, IProgress<string> progress, CancellationToken token)
    {
        if (!Directory.Exists(root)) throw new IOException($"OneDrive folder not found: {root}");
        // attrib is started from the system directory by full path, like ipconfig.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "attrib.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "+U", "-P", Path.Combine(root, "*"), "/S", "/D" }) start.ArgumentList.Add(argument);
        progress.Report($"Making {root} online-only...");
        using var process = Process.Start(start) ?? throw new IOException("Could not start attrib.");
        var errors = process.StandardError.ReadToEndAsync(token);
        try
        {
            // attrib prints a line only for an entry it could not change.
            while (await process.StandardOutput.ReadLineAsync(token) is { } line) progress.Report(line);
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        if (process.ExitCode != 0)
            throw new IOException($"attrib exited with code {process.ExitCode} for {root}. {(await errors).Trim()}");
    }

    private static IEnumerable<Rule> RegistryHistoryRules()
    {
        // Registry actions have no roots; each removes a history from the current user's
        // registry.
        yield return new(1, "Run dialog history", false, "Clears the commands remembered by the Run dialog (Win+R); earlier commands are no longer suggested.", () => [], "*", 0, true, Action: "reg_runmru");
        yield return new(1, "Registry Editor last opened key", false, "Registry Editor opens at the top of the tree instead of the last key viewed; favorites are kept.", () => [], "*", 0, true, Action: "reg_regedit");
        yield return new(1, "Remote Desktop connection history", false, "Removes the recent computers and user name hints of Remote Desktop Connection; saved .rdp files and credentials are kept.", () => [], "*", 0, true, Action: "reg_rdp");
    }

    private static void ClearRegistryHistory(string action)
    {
        const string client = @"Software\Microsoft\Terminal Server Client";
        switch (action)
        {
            case "reg_runmru": DeleteValues(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU", _ => true); break;
            case "reg_regedit": DeleteValues(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit", name => name == "LastKey"); break;
            case "reg_rdp":
                DeleteValues(client + @"\Default", name => name.StartsWith("MRU", StringComparison.OrdinalIgnoreCase));
                Registry.CurrentUser.DeleteSubKeyTree(client + @"\Servers", throwOnMissingSubKey: false);
                break;
        }

        static void DeleteValues(string path, Func<string, bool> which)
        {
            // A key that was never written holds no history, so there is nothing to remove.
            using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
            if (key is null) return;
            foreach (var name in key.GetValueNames().Where(which)) key.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
