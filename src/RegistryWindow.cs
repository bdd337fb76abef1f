/*
 * Provides a WPF tab that scans the current-user and local-machine registry for values whose
 * absolute file path no longer exists on a fixed drive. It lists them as checkable findings
 * grouped by category and deletes the ticked ones after exporting their keys to a .reg backup.
 * ScanRegistry runs on a worker thread and returns sorted RegFinding records, which ScanAsync
 * turns into checkboxes paired with their findings in the shared results list.
 * BackupAndRemoveAsync reads the ticked findings from that list, has ExportBackup write the backup
 * through reg.exe, calls DeleteFinding for each, and then rebuilds the report with only the
 * failures. Both operations go through RunAsync, which lets only one run at a time by holding the
 * current cancellation source and toggles the buttons around it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace LorsaDex;

/// <summary>
/// Builds its whole layout in code in the constructor; the fields below are created once and
/// reused, so a new scan clears and refills reportPanel and results rather than replacing them.
/// </summary>
public sealed class RegistryWindow : UserControl
{
    /// <summary>
    /// True while RunAsync is running a job, from the moment it stores a cancellation source until
    /// its finally block clears it.
    /// </summary>
    public bool IsBusy => current != null;
    /// <summary>
    /// Cancellation is cooperative: the scan checks the token between registry values, and removal
    /// checks it between deletions, so the read or delete in progress finishes first. Disabling
    /// Stop blocks a second request, and RunAsync's finally returns the buttons to their idle
    /// state.
    /// </summary>
    public void RequestCancel()
    {
        if (current == null) return;
        current.Cancel();
        stopBtn.IsEnabled = false;
        status.Text = "Stopping after the current operation...";
    }
    /// <summary>
    /// Each finding paired with the checkbox that shows it; the checkbox state is the only record
    /// of what is selected, and UpdateTotals, the bulk buttons and BackupAndRemoveAsync all read it
    /// from here.
    /// </summary>
    private readonly List<(RegFinding Finding, CheckBox Box)> results = new();
    private readonly StackPanel reportPanel = new();
    private readonly TextBlock totals = new() { FontSize=18, FontWeight=FontWeights.SemiBold, TextWrapping=TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping=TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { Height=14, Minimum=0, Maximum=1 };
    private readonly Button scanBtn, repairBtn, selectSafeBtn, unselectAllBtn, stopBtn;
    /// <summary>
    /// Non-null exactly while a job runs; RunAsync uses it to refuse a second job, and
    /// RequestCancel signals it.
    /// </summary>
    private CancellationTokenSource? current;
    /// <summary>
    /// Set while Select safe or Unselect all changes many checkboxes, so each box's
    /// Checked/Unchecked handler skips UpdateTotals and the totals are recomputed once afterwards
    /// instead of once per box.
    /// </summary>
    private bool bulkUpdating;

    /// <summary>
    /// Used as the owner of the save dialog; throws if the control is not yet inside a Window.
    /// </summary>
    private Window Host => Window.GetWindow(this) ?? throw new InvalidOperationException("Registry tab is not attached to the main window.");

    /// <summary>
    /// Parses a colour string such as "#FFFFFF" into a brush through WPF's BrushConverter,
    /// converting anew on each call.
    /// </summary>
    internal static Brush Paint(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    internal static TextBlock Caption(string text, double size = 13) => new()
    {
        Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0,3,0,6)
    };

    /// <summary>
    /// Wraps content in the rounded, bordered panel used for the summary, each category and the
    /// empty-result message; color only sets the background.
    /// </summary>
    internal static Border Card(UIElement content, string color = "#FFFFFF") => new()
    {
        Child = content, Background = Paint(color), BorderBrush = Paint("#DEE6EE"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12), Margin = new Thickness(0,0,0,8)
    };

    /// <summary>
    /// Collapsible section with a header; scan results start collapsed, while failure sections are
    /// opened by passing expanded: true.
    /// </summary>
    internal static Expander Section(object name, UIElement content, bool expanded = false) => new()
    {
        Header = name, Content = content, IsExpanded = expanded,
        Padding = new Thickness(5), Margin = new Thickness(0,2,0,2)
    };

    /// <summary>
    /// The pack URI resolves glyph relative to the application's resources, so a .png value must
    /// name a file built into the app.
    /// </summary>
    internal static StackPanel LabeledIcon(string glyph, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            // A Glyphs/*.png path shows that bundled image; any other text is a Segoe MDL2 glyph.
            glyph.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? new Image { Source = new BitmapImage(new Uri("pack://application:,,,/" + glyph)), Width = 16, Height = 16, Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Center } :
            new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// Layout is a DockPanel filled in a fixed order: the header docked top, the status area docked
    /// bottom, the summary card docked top under the header, and the findings area added last so
    /// that it takes the remaining space. Adding the findings area earlier would stop it from
    /// filling the middle.
    /// </summary>
    public RegistryWindow()
    {
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Foreground = Paint("#0F172A");
        Background = Brushes.Transparent;

        scanBtn = new Button();
        repairBtn = new Button { IsEnabled = false };
        selectSafeBtn = new Button { Content = "Select safe", Padding = new Thickness(9,5,9,5), Margin = new Thickness(0,2,6,4), IsEnabled = false };
        unselectAllBtn = new Button { Content = "Unselect all", Padding = new Thickness(9,5,9,5), Margin = new Thickness(0,2,6,4), IsEnabled = false };
        stopBtn = new Button { Content = "Stop", IsEnabled = false, Padding = new Thickness(12,3,12,3), Margin = new Thickness(8,0,0,0) };

        var mainPanel = new DockPanel { Margin = new Thickness(0) };
        Content = mainPanel;

        var header = new StackPanel();
        var headerText = Caption("Registry", 22);
        headerText.FontWeight = FontWeights.SemiBold;
        header.Children.Add(headerText);
        header.Children.Add(Caption("Scan for orphaned registry references and broken entries. Safe items are pre-selected; risky items are highlighted in amber and left unticked."));
        DockPanel.SetDock(header, Dock.Top);
        mainPanel.Children.Add(header);

        var statusArea = new StackPanel();
        var progressRow = new DockPanel();
        // Stop is docked right before the progress bar is added, so the bar, as the last child,
        // stretches across the rest of the row.
        DockPanel.SetDock(stopBtn, Dock.Right);
        progressRow.Children.Add(stopBtn);
        progressRow.Children.Add(progress);
        statusArea.Children.Add(progressRow);
        statusArea.Children.Add(status);
        stopBtn.Click += (_, _) => RequestCancel();
        DockPanel.SetDock(statusArea, Dock.Bottom);
        mainPanel.Children.Add(statusArea);

        var topPanel = new StackPanel();
        topPanel.Children.Add(totals);
        topPanel.Children.Add(Caption("A .reg backup file is created before any selected registry value is removed."));
        var buttonRow = new WrapPanel();
        topPanel.Children.Add(buttonRow);
        scanBtn.Content = LabeledIcon("\uE721", "Find repair candidates");
        scanBtn.Background = Paint("#1459CC"); scanBtn.Foreground = Paint("#FFFFFF");
        scanBtn.Margin = new Thickness(0,2,6,4); scanBtn.Padding = new Thickness(10,5,10,5);
        repairBtn.Content = LabeledIcon("\uE74D", "Back up and remove selected");
        repairBtn.Background = Paint("#06745C"); repairBtn.Foreground = Paint("#FFFFFF");
        repairBtn.Margin = new Thickness(0,2,6,4); repairBtn.Padding = new Thickness(10,5,10,5);
        buttonRow.Children.Add(scanBtn);
        buttonRow.Children.Add(repairBtn);
        buttonRow.Children.Add(selectSafeBtn);
        buttonRow.Children.Add(unselectAllBtn);
        var summaryCard = Card(topPanel);
        DockPanel.SetDock(summaryCard, Dock.Top);
        mainPanel.Children.Add(summaryCard);

        var reportArea = new DockPanel();
        var reportHeader = Caption("Registry findings", 15);
        DockPanel.SetDock(reportHeader, Dock.Top);
        reportArea.Children.Add(reportHeader);
        // Only reportPanel's children change later; the scroll viewer and its header stay in
        // place.
        reportArea.Children.Add(new ScrollViewer { Content = reportPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        mainPanel.Children.Add(reportArea);

        scanBtn.Click += async (_,_) => await ScanAsync();
        repairBtn.Click += async (_,_) => await BackupAndRemoveAsync();
        // Ticks every non-risky finding and unticks every risky one, which restores the scan's
        // initial selection; with 10 findings of which 3 are risky, 7 end up ticked. The finally
        // clears the flag even if a handler throws, so later single clicks still update the
        // totals.
        selectSafeBtn.Click += (_, _) =>
        {
            bulkUpdating = true;
            try { foreach (var (r, box) in results) box.IsChecked = !r.IsRisky; }
            finally { bulkUpdating = false; }
            UpdateTotals();
        };
        unselectAllBtn.Click += (_, _) =>
        {
            bulkUpdating = true;
            try { foreach (var (_, box) in results) box.IsChecked = false; }
            finally { bulkUpdating = false; }
            UpdateTotals();
        };

        status.Text = "Ready to scan registry.";
        // Run once so the totals read 0 selected of 0 candidates and the action buttons start
        // disabled.
        UpdateTotals();
    }

    /// <summary>
    /// Recomputes the summary from results on each call and keeps no counters of its own.
    /// </summary>
    private void UpdateTotals()
    {
        // A checkbox with no value (IsChecked null) counts as not selected.
        var selected = results.Count(x => x.Box.IsChecked ?? false);
        var risky = results.Count(x => x.Finding.IsRisky);
        // With 10 findings, 7 ticked and 3 risky, the text reads "7 selected  /  10 candidate(s)
        // found  (3 risky, unticked by default)"; the bracketed part is left out when risky is 0.
        totals.Text = $"{selected:N0} selected  /  {results.Count:N0} candidate(s) found" +
                      (risky > 0 ? $"  ({risky:N0} risky, unticked by default)" : "");
        // Reading current here keeps the buttons disabled during a job; RunAsync clears current
        // before calling this, so they come back afterwards.
        repairBtn.IsEnabled = current == null && selected > 0;
        selectSafeBtn.IsEnabled = unselectAllBtn.IsEnabled = current == null && results.Count > 0;
    }

    /// <summary>
    /// Runs job with a fresh cancellation source while holding current, and returns at once if a
    /// job is already running, so a second click does nothing rather than queueing. Cancellation
    /// shows "Operation canceled." and any other exception shows only its message; neither undoes
    /// what the job already did. The outer try disposes the source after the inner finally has
    /// released current.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> job)
    {
        if (current != null) return;
        var cts = new CancellationTokenSource();
        try
        {
            current = cts;
            // Every action except Stop is off while the job runs; Scan and Stop are reset in the
            // finally, and the rest by UpdateTotals.
            scanBtn.IsEnabled = repairBtn.IsEnabled = selectSafeBtn.IsEnabled = unselectAllBtn.IsEnabled = false;
            stopBtn.IsEnabled = true;
            try { await job(cts.Token); }
            catch (OperationCanceledException) { status.Text = "Operation canceled."; }
            catch (Exception ex) { status.Text = ex.Message; }
            finally
            {
                // Cleared before UpdateTotals, which re-enables Repair and the select buttons only
                // when current is null.
                current = null;
                scanBtn.IsEnabled = true;
                stopBtn.IsEnabled = false;
                // A scan leaves the bar in indeterminate mode; this returns it to showing Value.
                progress.IsIndeterminate = false;
                UpdateTotals();
            }
        }
        finally { cts.Dispose(); }
    }

    /// <summary>
    /// Discards the previous findings first, then fills reportPanel with one card per category. The
    /// clearing runs before RunAsync, so a scan that fails or is cancelled leaves an empty list.
    /// </summary>
    private async Task ScanAsync()
    {
        reportPanel.Children.Clear();
        results.Clear();
        UpdateTotals();

        await RunAsync(async token =>
        {
            progress.IsIndeterminate = true;
            status.Text = "Scanning Windows registry for orphaned entries and broken references...";

            // ScanRegistry touches no UI, so it runs on the thread pool; the await resumes on the
            // UI thread, where the controls below are built.
            var scan = await Task.Run(() => ScanRegistry(token), token);
            var found = scan.Items;
            var checkedCount = scan.Checked;
            var skipped = scan.Skipped;

            // With nothing found, a single card says so and results stays empty, which keeps
            // Repair and the select buttons disabled.
            if (found.Length == 0)
            {
                reportPanel.Children.Add(Card(Caption("No orphaned or broken registry candidates were found."), "#FFFFFF"));
                status.Text = $"Scan complete: 0 candidates found ({checkedCount:N0} references checked, {skipped:N0} skipped).";
                return;
            }

            // found is already sorted by category, then safe before risky, then key path, and
            // GroupBy keeps first-seen order, so categories appear in sorted order with safe items
            // at the top of each.
            foreach (var group in found.GroupBy(f => f.Category))
            {
                var panel = new StackPanel();
                int categoryRisky = group.Count(f => f.IsRisky);
                foreach (var r in group)
                {
                    var content = new StackPanel();
                    content.Children.Add(new TextBlock
                    {
                        Text = r.FullKeyPath + "  →  " + r.DisplayValue,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Paint(r.IsRisky ? "#92400E" : "#183047"),
                        TextWrapping = TextWrapping.Wrap
                    });
                    content.Children.Add(new TextBlock
                    {
                        Text = "Missing target: " + r.MissingTarget,
                        Foreground = Paint(r.IsRisky ? "#78350F" : "#475569"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    });
                    if (r.IsRisky && !string.IsNullOrWhiteSpace(r.RiskReason))
                    {
                        content.Children.Add(new TextBlock
                        {
                            Text = "Risky: " + r.RiskReason,
                            Foreground = Paint("#B45309"),
                            FontSize = 12,
                            FontStyle = FontStyles.Italic,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0,2,0,0)
                        });
                    }

                    // The initial state follows risk: safe findings start ticked and risky ones
                    // unticked, matching the header text and Select safe.
                    var box = new CheckBox
                    {
                        Content = content,
                        IsChecked = !r.IsRisky,
                        Margin = new Thickness(0,2,0,2)
                    };
                    // The handlers are attached after IsChecked is set in the initializer, so
                    // building the box fires none of them; the totals are refreshed once by
                    // RunAsync's finally when the scan ends.
                    box.Checked += (_, _) => { if (!bulkUpdating) UpdateTotals(); };
                    box.Unchecked += (_, _) => { if (!bulkUpdating) UpdateTotals(); };
                    results.Add((r, box));

                    // Risky findings are wrapped in an amber border; the checkbox is the same
                    // either way, and results keeps the box, not the border.
                    if (r.IsRisky)
                    {
                        panel.Children.Add(new Border
                        {
                            Background = Paint("#FFFBEB"),
                            BorderBrush = Paint("#FCD34D"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8,5,8,5),
                            Margin = new Thickness(0,2,0,4),
                            Child = box
                        });
                    }
                    else
                    {
                        panel.Children.Add(box);
                    }
                }

                // A category with 5 findings, 2 of them risky, gets the header "Startup entries —
                // 5 item(s) (2 risky)".
                string header = $"{group.Key} — {group.Count():N0} item(s)" +
                                (categoryRisky > 0 ? $" ({categoryRisky:N0} risky)" : "");
                reportPanel.Children.Add(Card(Section(header, panel)));
            }

            status.Text = $"Scan complete: {found.Length:N0} candidate(s) found ({checkedCount:N0} references checked, {skipped:N0} skipped).";
        });
    }

    /// <summary>
    /// Deletes the ticked findings only after a backup of all their keys has been written. The user
    /// picks the backup file first, and dismissing the dialog leaves the registry and the current
    /// list untouched.
    /// </summary>
    private async Task BackupAndRemoveAsync()
    {
        // The findings are copied out here because results and its checkboxes are discarded below,
        // before the job starts.
        var selected = results.Where(x => x.Box.IsChecked ?? false).Select(x => x.Finding).ToArray();
        if (selected.Length == 0) { status.Text = "Select at least one candidate first."; return; }

        // The dialog opens in a Backups folder under the user's local application data, which is
        // created if absent; the user may still save elsewhere.
        var outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorsaDex", "Backups");
        Directory.CreateDirectory(outputDir);
        var dialog = new SaveFileDialog
        {
            Title = "Save registry backup before removing selected entries",
            InitialDirectory = outputDir,
            FileName = $"ClearDeck_Registry_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.reg",
            Filter = "Registry Backup (*.reg)|*.reg",
            DefaultExt = ".reg",
            OverwritePrompt = true
        };
        // ShowDialog returns false or null when the dialog is dismissed; only true proceeds.
        if (dialog.ShowDialog(Host) != true)
        {
            status.Text = "Backup canceled. No registry changes were made.";
            return;
        }
        var backupPath = dialog.FileName;

        // The list is emptied before removal, so afterwards the report shows only failures, and a
        // new scan is needed to see what remains.
        results.Clear();
        reportPanel.Children.Clear();
        UpdateTotals();

        await RunAsync(async token =>
        {
            progress.Value = 0;
            // One progress step covers the backup, plus one per finding: with 4 findings Maximum
            // is 5, Value becomes 1 after the backup and 5 after the last deletion.
            progress.Maximum = selected.Length + 1;
            status.Text = "Creating registry backup at " + backupPath + "...";

            // If the export throws, on cancellation or otherwise, the job ends here and no value
            // is deleted, because deletion starts only after this await completes.
            await Task.Run(() => ExportBackup(selected, backupPath, token), token);
            progress.Value = 1;

            int done = 0, notDone = 0;
            var failures = new List<(RegFinding Finding, string Reason)>();
            foreach (var f in selected)
            {
                // Cancellation between deletions just stops the loop; findings not yet reached
                // count as neither done nor not done, and the finished message still shows the
                // partial counts.
                if (token.IsCancellationRequested) break;
                status.Text = $"Removing {done + notDone + 1:N0}/{selected.Length:N0}: {f.FullKeyPath} → {f.DisplayValue}";
                try
                {
                    // Each deletion runs on the thread pool; any exception is recorded with its
                    // message, and the loop moves on to the next finding instead of stopping.
                    await Task.Run(() => DeleteFinding(f), token);
                    done++;
                }
                catch (Exception ex)
                {
                    notDone++;
                    failures.Add((f, ex.Message));
                }
                // Counts attempts, not successes, so failed deletions still advance the bar.
                progress.Value = 1 + done + notDone;
            }

            // Replaces the empty report with failure cards, or leaves it empty when every deletion
            // succeeded.
            ShowFailuresInReport(failures);
            status.Text = $"Finished: {done:N0} done · {notDone:N0} not done. Backup saved to: {backupPath}" +
                          (failures.Count > 0 ? " (see highlighted items in report)." : ".");
        });
    }

    /// <summary>
    /// Groups failures by category into red cards, each showing key, value name and the exception
    /// message; the sections open expanded so the failures are visible without a click.
    /// </summary>
    private void ShowFailuresInReport(List<(RegFinding Finding, string Reason)> failures)
    {
        reportPanel.Children.Clear();
        if (failures.Count == 0) return;
        foreach (var group in failures.GroupBy(f => f.Finding.Category))
        {
            var panel = new StackPanel();
            foreach (var (f, reason) in group)
            {
                panel.Children.Add(new Border
                {
                    Background = Paint("#FEF2F2"),
                    BorderBrush = Paint("#FCA5A5"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8,5,8,5),
                    Margin = new Thickness(0,2,0,3),
                    Child = new TextBlock
                    {
                        Text = $"{f.FullKeyPath} → {f.DisplayValue}\nReason: {reason}",
                        Foreground = Paint("#991B1B"),
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
            var header = new TextBlock
            {
                Text = $"{group.Key} — {group.Count():N0} not done",
                Foreground = Paint("#B91C1C"),
                FontWeight = FontWeights.SemiBold
            };
            reportPanel.Children.Add(Card(Section(header, panel, expanded: true)));
        }
    }

    /// <summary>
    /// Writes one combined .reg file covering every distinct key and view among items, running
    /// reg.exe export once per key into a temporary folder and joining the parts. Three findings,
    /// two values under the HKCU Run key and one App Paths key, give two sections, part_0.reg and
    /// part_1.reg. Any failed or timed-out export throws IOException before anything is written to
    /// backupPath, so the caller never reaches deletion. reg.exe exports the whole key with its
    /// subkeys, so the backup holds more than the selected values.
    /// </summary>
    private static void ExportBackup(RegFinding[] items, string backupPath, CancellationToken token)
    {
        // Each registry key, in the view it was scanned from, becomes its own section in the saved
        // .reg file, so you can see exactly which backed-up keys an entry belongs to.
        var sections = items.DistinctBy(i => i.View + "|" + i.FullKeyPath, StringComparer.OrdinalIgnoreCase).Select(i => (i.FullKeyPath, i.View)).ToArray();

        var backup = new StringBuilder();
        // A single header starts the combined file; each part's own header line is stripped below,
        // so it appears only once.
        backup.AppendLine("Windows Registry Editor Version 5.00");
        backup.AppendLine();

        // A GUID-named scratch folder keeps this run's part files apart; the finally removes it
        // and ignores errors while doing so.
        var tempScratch = Path.Combine(Path.GetTempPath(), "LorsaDex_RegExp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempScratch);
        try
        {
            int partIndex = 0;
            foreach (var (fullKey, view) in sections)
            {
                token.ThrowIfCancellationRequested();
                // Parts are numbered in section order, so each export gets its own file.
                var partialPath = Path.Combine(tempScratch, $"part_{partIndex++}.reg");
                var psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "reg.exe"),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each argument separately, so a key path with spaces needs no
                // manual quoting; /y overwrites an existing part file without prompting.
                psi.ArgumentList.Add("export");
                psi.ArgumentList.Add(fullKey);
                psi.ArgumentList.Add(partialPath);
                psi.ArgumentList.Add("/y");
                // reg.exe reads its own view unless told, so a 32-bit (WOW6432Node) finding is
                // exported from the same key that is then deleted.
                if (view != RegistryView.Default) psi.ArgumentList.Add(view == RegistryView.Registry32 ? "/reg:32" : "/reg:64");

                using var proc = Process.Start(psi) ?? throw new IOException("Could not start reg.exe for backup.");
                // Fails on a 15-second timeout, a non-zero exit code or a missing output file;
                // ExitCode is read only after the process has exited, because the timeout test
                // comes first.
                if (!proc.WaitForExit(15000) || proc.ExitCode != 0 || !File.Exists(partialPath))
                    throw new IOException("Failed to back up " + fullKey + ". No registry changes were made.");

                // reg export writes UTF-16 text, and the combined file is written in the same
                // encoding.
                var text = File.ReadAllText(partialPath, Encoding.Unicode);
                // Everything after the first newline is kept, which drops the part's header; Trim
                // removes surrounding blank lines, and the blank line appended after each part
                // separates the sections.
                var bodyStart = text.IndexOf('\n');
                if (bodyStart >= 0)
                    backup.AppendLine(text.Substring(bodyStart + 1).Trim());
                backup.AppendLine();
            }

            File.WriteAllText(backupPath, backup.ToString(), Encoding.Unicode);
            // Confirms the file exists and is not empty before the caller goes on to delete
            // anything.
            if (!File.Exists(backupPath) || new FileInfo(backupPath).Length == 0)
                throw new IOException("Backup file was empty. No registry changes were made.");
        }
        finally
        {
            try { Directory.Delete(tempScratch, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Removes one finding in the hive and view it was found in. With DeleteSubKey set, the whole
    /// subkey tree is removed and an already missing subkey is not an error. Otherwise only the
    /// named value is removed, and a missing value is not an error either, so removing twice
    /// succeeds. A key that cannot be opened for writing raises IOException, which the caller
    /// records as a failure.
    /// </summary>
    private static void DeleteFinding(RegFinding f)
    {
        using var baseKey = RegistryKey.OpenBaseKey(f.Hive, f.View);
        if (f.DeleteSubKey)
        {
            baseKey.DeleteSubKeyTree(f.SubKeyPath, throwOnMissingSubKey: false);
            return;
        }

        using var key = baseKey.OpenSubKey(f.SubKeyPath, writable: true)
            ?? throw new IOException("Registry key could not be opened for writing (try running as Administrator for HKLM entries).");
        key.DeleteValue(f.ValueName, throwOnMissingValue: false);
    }

    /// <summary>
    /// The exception types a scan treats as an unreadable item: they are counted in skipped and the
    /// scan continues. Any other exception escapes ScanRegistry and ends the scan with its message
    /// in the status line.
    /// </summary>
    private static bool Expected(Exception ex)
        => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException;

    /// <summary>
    /// Returns raw as an absolute drive-letter path, or null. Environment variables are expanded
    /// only when expand is set, one pair of surrounding quotes is removed, and the result must
    /// begin like C:\ with none of the listed characters after the root. A quoted C:\Program
    /// Files\App\app.exe comes back unquoted, while an unexpanded %ProgramFiles%\App, a UNC path, a
    /// bare file name or C:\a:b all give null.
    /// </summary>
    private static string? ExactPath(string raw, bool expand)
    {
        var value = (expand ? Environment.ExpandEnvironmentVariables(raw) : raw).Trim();
        if (value.Length > 1 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
        // Because the result has at least four characters and starts with a drive root,
        // IsMissingOnFixedDrive can take its first three characters as the drive.
        return value.Length >= 4 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\' &&
               value[3..].IndexOfAny(new[] { '"', '%', '*', '?', ':', '/', '\r', '\n', '\0' }) < 0
            ? value : null;
    }

    /// <summary>
    /// Extracts the executable from a command line. A quoted command takes the text between the
    /// quotes and needs whitespace or the end right after the closing quote; an unquoted one is cut
    /// at the first space or tab. A quoted C:\App\run.exe followed by /min gives C:\App\run.exe,
    /// while an unquoted C:\Program Files\App\app.exe /x is cut to C:\Program and rejected. Only a
    /// resolved path ending in .exe is returned, so a command naming a .cmd or .bat file gives
    /// null.
    /// </summary>
    private static string? CommandPath(string raw, bool expand)
    {
        var value = raw.Trim();
        if (value.StartsWith('"'))
        {
            int end = value.IndexOf('"', 1);
            // A missing closing quote, or text joined straight onto it such as a quoted C:\a.exe
            // followed by x, makes the value unusable.
            if (end < 0 || (end + 1 < value.Length && !char.IsWhiteSpace(value[end + 1]))) return null;
            value = value[1..end];
        }
        else
        {
            int split = value.IndexOfAny(new[] { ' ', '\t' });
            if (split >= 0) value = value[..split];
        }
        var path = ExactPath(value, expand);
        return path != null && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// Returns true only when the exact path is absent on a ready fixed drive. Paths on removable,
    /// network or unready drives are counted as skipped and reported as present, so nothing on them
    /// is ever listed. checkedCount rises before the test, so a missing path also counts as
    /// checked; a not-found exception means missing, and any other expected error counts as
    /// skipped.
    /// </summary>
    private static bool IsMissingOnFixedDrive(string path, ref int checkedCount, ref int skipped)
    {
        // Never walk directories or enumerate a whole drive here;
        // missing means the exact referenced path does not exist.
        try
        {
            var root = new DriveInfo(path[..3]);
            if (root.DriveType != DriveType.Fixed || !root.IsReady) { skipped++; return false; }

            checkedCount++;
            // Existence check — not content read, not directory scan.
            File.GetAttributes(path);
            // Reaching here means GetAttributes found a file or a folder, so directory targets
            // such as InstallLocation also count as present.
            return false;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return true; }
        catch (Exception ex) when (Expected(ex)) { skipped++; return false; }
    }

    /// <summary>
    /// One registry value, or with DeleteSubKey a key, whose target is missing. Hive, View,
    /// SubKeyPath and ValueName locate it for backup and deletion; MissingTarget is the resolved
    /// path shown to the user; IsRisky and RiskReason set the initial tick and the amber styling.
    /// </summary>
    public sealed record RegFinding(
        string Category, RegistryHive Hive, RegistryView View, string SubKeyPath, string ValueName,
        string MissingTarget, bool IsRisky, string? RiskReason, bool DeleteSubKey = false)
    {
        /// <summary>
        /// Any hive other than CurrentUser prints as HKLM; the scan only creates findings in these
        /// two hives.
        /// </summary>
        public string HivePrefix => Hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM";
        public string FullKeyPath => HivePrefix + "\\" + SubKeyPath;
        /// <summary>
        /// An empty ValueName is a key's default value, shown as (Default) as in Registry Editor.
        /// </summary>
        public string DisplayValue => string.IsNullOrEmpty(ValueName) ? "(Default)" : ValueName;
    }

    /// <summary>
    /// Shared prefix for the Run and RunOnce keys; the other sections spell out their paths in
    /// full.
    /// </summary>
    private const string Cv = @"Software\Microsoft\Windows\CurrentVersion\";

    // Scanning the registry is slow, so it runs off the UI thread.
    private static (RegFinding[] Items, int Checked, int Skipped) ScanRegistry(CancellationToken token)
    {
        // found collects findings in the order discovered, and dedup holds one key per finding so
        // the same value is not listed twice.
        var found = new List<RegFinding>();
        var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int checkedCount = 0;
        int skipped = 0;

        // The duplicate key is hive, subkey and value name without the view, so a value reached
        // through both the 64-bit and 32-bit views is listed once, under the first view scanned.
        static void Add(List<RegFinding> list, HashSet<string> seen, RegFinding f)
        {
            string key = f.Hive + "|" + f.SubKeyPath + "|" + f.ValueName;
            if (seen.Add(key)) list.Add(f);
        }

        // Reads one value and records a finding when its path is missing. Values that are not
        // REG_SZ or REG_EXPAND_SZ are ignored without counting, and strings that do not resolve to
        // a usable path are counted as skipped. command picks CommandPath for command lines and
        // ExactPath for bare paths.
        static void CheckValue(RegistryKey k, string subPath, string valName, string category,
                               bool command, bool risky, string? riskReason,
                               List<RegFinding> list, HashSet<string> dedup, RegistryHive hiveTag, RegistryView viewTag, ref int checkedCount, ref int skipped)
        {
            try
            {
                // Reading unexpanded keeps the raw text, so expansion happens later, and only when
                // the value kind is REG_EXPAND_SZ.
                var raw = k.GetValue(valName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw is not string s) return;
                var kind = k.GetValueKind(valName);
                if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString) return;
                var resolved = command
                    ? CommandPath(s, kind == RegistryValueKind.ExpandString)
                    : ExactPath(s, kind == RegistryValueKind.ExpandString);
                if (resolved == null) { skipped++; return; }
                if (IsMissingOnFixedDrive(resolved, ref checkedCount, ref skipped))
                    Add(list, dedup, new RegFinding(category, hiveTag, viewTag, subPath, valName, resolved, risky, riskReason));
            }
            catch (Exception ex) when (Expected(ex)) { skipped++; }
        }

        // Both hives are walked through each available view: the 64-bit and 32-bit views on a
        // 64-bit system, and only the 32-bit view otherwise. On a 64-bit system the 32-bit view
        // reaches the WOW6432Node copies of these keys.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };
            foreach (var view in views)
            {
                // Check cancellation periodically so a running scan can be interrupted.
                token.ThrowIfCancellationRequested();

                // Keys below are opened from this base, so each finding records the view that
                // reached it and is later backed up and deleted through that same view.
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // HKLM entries are marked risky with a reason because they need elevation and
                // affect every user; the same entries under HKCU are not risky.
                bool hklm = hive == RegistryHive.LocalMachine;

                // Startup entries
                foreach (var valName in new[] { "Run", "RunOnce" })
                {
                    try
                    {
                        string subPath = Cv + valName;
                        using var runKey = baseKey.OpenSubKey(subPath);
                        if (runKey == null) continue;
                        foreach (var entryName in runKey.GetValueNames()) {
                            token.ThrowIfCancellationRequested();
                            // Run values hold command lines, so command: true strips the arguments
                            // before the path is checked.
                            CheckValue(runKey, subPath, entryName, "Startup entries", command: true, hklm, hklm ? "System-wide HKLM startup entry; requires Administrator rights and affects all users." : null, found, dedup, hive, view, ref checkedCount, ref skipped);
                        }
                    }
                    catch (Exception ex) when (Expected(ex)) { skipped++; }
                }

                // App Paths
                try
                {
                    string appPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
                    using var appPaths = baseKey.OpenSubKey(appPathsKey);
                    if (appPaths != null)
                        foreach (var exeName in appPaths.GetSubKeyNames()) {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            string fullSub = appPathsKey + @"\" + exeName;
                            // A subkey that disappears between listing and opening returns null
                            // and is passed over.
                            using var ap = appPaths.OpenSubKey(exeName);
                            if (ap == null) continue;
                            // App Paths' default value is the exe path
                            CheckValue(ap, fullSub, "", "Application Paths", command: false, hklm, hklm ? "System-wide HKLM App Path; requires Administrator rights." : null, found, dedup, hive, view, ref checkedCount, ref skipped);
                        }
                        catch (Exception ex) when (Expected(ex)) { skipped++; }
                        }
                }
                catch (Exception ex) when (Expected(ex)) { skipped++; }

                // Uninstall entries
                try
                {
                    string uninstallBase = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                    using var uninstallRoot = baseKey.OpenSubKey(uninstallBase);
                    if (uninstallRoot != null)
                        foreach (var sub in uninstallRoot.GetSubKeyNames()) {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            string subPath = uninstallBase + @"\" + sub;
                            using var k = uninstallRoot.OpenSubKey(sub);
                            if (k == null) continue;
                            // Both uninstall values are risky in either hive; InstallLocation is a
                            // folder path, which the existence check also handles.
                            CheckValue(k, subPath, "UninstallString", "Orphaned uninstall entries", command: true, risky: true, "Removing an UninstallString hides or breaks uninstall in Windows Settings; confirm the app is already gone.", found, dedup, hive, view, ref checkedCount, ref skipped);
                            CheckValue(k, subPath, "InstallLocation", "Orphaned uninstall entries", command: false, risky: true, "InstallLocation may be stale even if the app still runs from another folder.", found, dedup, hive, view, ref checkedCount, ref skipped);
                        }
                        catch (Exception ex) when (Expected(ex)) { skipped++; }}
                }
                catch (Exception ex) when (Expected(ex)) { skipped++; }

                // SharedDLLs (HKLM-only legacy counters)
                if (hive == RegistryHive.LocalMachine)
                    try
                    {
                        // SharedDLLs stores paths as value names with counters as data, so the
                        // name itself is checked and later deleted; every such finding is risky.
                        string sharedDLLsKey = @"Software\Microsoft\Windows\CurrentVersion\SharedDLLs";
                        using var shared = baseKey.OpenSubKey(sharedDLLsKey);
                        if (shared != null)
                            foreach (var name in shared.GetValueNames()) {
                            token.ThrowIfCancellationRequested();
                            // Names here are used as written, without expansion.
                            var path = ExactPath(name, false);
                            if (path == null) { skipped++; continue; }
                            if (IsMissingOnFixedDrive(path, ref checkedCount, ref skipped))
                                Add(found, dedup, new RegFinding("Shared DLLs", hive, view, sharedDLLsKey, name, path, true, "System-wide HKLM SharedDLLs counter; requires Administrator rights and some legacy installers check it."));
                        }
                    }
                    catch (Exception ex) when (Expected(ex)) { skipped++; }
            }
        }

        // MUI Cache (HKCU) — value names start with the file path
        try
        {
            // Read through Registry.CurrentUser, so the finding records RegistryView.Default and
            // is removed through that view.
            using var muiCache = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
            if (muiCache != null)
                foreach (var name in muiCache.GetValueNames()) {
                token.ThrowIfCancellationRequested();
                // A name such as C:\App\app.exe.FriendlyAppName is cut before the suffix, giving
                // C:\App\app.exe; names with neither suffix, or with the suffix at position 0, are
                // passed over without counting as skipped.
                int split = name.IndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                if (split < 0) split = name.IndexOf(".ApplicationCompany", StringComparison.OrdinalIgnoreCase);
                if (split <= 0) continue;
                var resolved = ExactPath(name[..split], false);
                if (resolved == null) continue;
                if (IsMissingOnFixedDrive(resolved, ref checkedCount, ref skipped))
                    Add(found, dedup, new RegFinding("MUI Cache", RegistryHive.CurrentUser, RegistryView.Default, @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", name, resolved, false, null));
            }
        }
        catch (Exception ex) when (Expected(ex)) { skipped++; }

        // AppCompatFlags\Layers (HKCU) — value names are full file paths
        try
        {
            // The value names here are the paths themselves; names that are not drive-letter paths
            // are passed over without counting as skipped.
            using var layers = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
            if (layers != null)
                foreach (var name in layers.GetValueNames()) {
                token.ThrowIfCancellationRequested();
                var path = ExactPath(name, false);
                if (path == null) continue;
                if (IsMissingOnFixedDrive(path, ref checkedCount, ref skipped))
                    Add(found, dedup, new RegFinding("Compatibility flags", RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", name, path, false, null));
            }
        }
        catch (Exception ex) when (Expected(ex)) { skipped++; }

        // ProgID shell OpenWith commands (HKCU Classes\Applications)
        try
        {
            // For each subkey under Applications, the default value of shell\open\command is read;
            // subkeys without that key give a null raw value and are passed over.
            using var apps = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Applications");
            if (apps != null)
                foreach (var ext in apps.GetSubKeyNames()) {
                token.ThrowIfCancellationRequested();
                const string cmdSuffix = @"shell\open\command";
                string subPath = @"Software\Classes\Applications\" + ext + @"\" + cmdSuffix;
                using var k = Registry.CurrentUser.OpenSubKey(subPath);
                var raw = k?.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (raw == null) continue;
                // k is non-null here, because raw could only have been read through it.
                var kind = k!.GetValueKind("");
                var exe = CommandPath(raw, kind == RegistryValueKind.ExpandString);
                if (exe == null) continue;
                if (IsMissingOnFixedDrive(exe, ref checkedCount, ref skipped))
                    Add(found, dedup, new RegFinding("File associations (OpenWith)", RegistryHive.CurrentUser, RegistryView.Default, subPath, "", exe, false, null));
            }
        }
        catch (Exception ex) when (Expected(ex)) { skipped++; }

        // Sorted by category, then safe before risky (false orders before true), then key path;
        // ScanAsync relies on this order when grouping.
        var sorted = found.OrderBy(x => x.Category).ThenBy(x => x.IsRisky).ThenBy(x => x.FullKeyPath).ToArray();
        return (sorted, checkedCount, skipped);
    }
}
