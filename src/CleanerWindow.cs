/*
 * Builds the cleanup panel: a header, a left column of rule checkboxes grouped into eight
 * sections, a right column with totals, drive bars, action buttons and the report, and a bottom
 * row for progress and status. Rules from three sources are sorted, then either offered as
 * checkboxes or listed as disabled in an "Unavailable on this PC" card. Changing any offered rule
 * or custom text clears the report through InvalidateReport, which ends in UpdateTotals. The bulk
 * buttons set bulkUpdating so the per-box handlers skip their work, then refresh once. The scan
 * and clean buttons await Analyze and Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static LorsaDex.RegistryWindow;

namespace LorsaDex
{
    public sealed partial class CleanerWindow : UserControl
    {
        /// <summary>
        /// Returns a reason to show the user, or null when the rule can be offered. Action rules
        /// other than "onedrive" and all group 7 rules are never marked unavailable. Path rules
        /// need at least one root that exists or passes SafeDir(p, true). Exceptions matched by
        /// IsIo give a generic message, and any other exception propagates to the caller.
        /// </summary>
        private static string? Unavailable(Rule r)
        {
            if (r.Action == "onedrive") return DetectOneDriveRoots().Length == 0 ? "No configured OneDrive folder detected." : null;
            if (r.Action is not null || r.Group == 7) return null;
            try { return r.Roots().Any(p => Directory.Exists(p) || SafeDir(p, true)) ? null : "No supported folder detected on this PC."; }
            catch (Exception ex) when (IsIo(ex)) { return "The supported folder could not be accessed."; }
        }

        public CleanerWindow()
        {
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Foreground = Paint("#0F172A"); Background = Brushes.Transparent;
            var root = new DockPanel { Margin = new Thickness(0) }; Content = root;
            var header = new StackPanel();
            var headerTitle = Caption("Cleanup", 22); headerTitle.FontWeight = FontWeights.SemiBold;
            header.Children.Add(headerTitle);
            header.Children.Add(Caption("Analyze storage, review the findings, then choose what to remove.", 13));
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            var actionArea = new StackPanel();
            // stopProgress is docked right before progress is added, so progress, as the last
            // child, fills the remaining width.
            var progressRow = new DockPanel(); DockPanel.SetDock(stopProgress, Dock.Right);
            progressRow.Children.Add(stopProgress); progressRow.Children.Add(progress);
            actionArea.Children.Add(progressRow); actionArea.Children.Add(status);
            stopProgress.Click += (_, _) => RequestCancel();
            // actionArea is docked to the bottom before body is added, so body, as the last child,
            // takes the space left between header and actions.
            DockPanel.SetDock(actionArea, Dock.Bottom); root.Children.Add(actionArea);
            // The left column is fixed at 310 units and the star column gets the rest of the
            // width.
            var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) }); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(body);
            var left = new DockPanel { Margin = new Thickness(0, 0, 12, 0) }; body.Children.Add(left);
            var optionsHeader = new StackPanel();
            optionsHeader.Children.Add(Caption("Cleaning options", 15));
            var optionsButtons = new WrapPanel();
            optionsButtons.Children.Add(optSelectStd);
            optionsButtons.Children.Add(optUnselectAll);
            optionsHeader.Children.Add(optionsButtons);
            DockPanel.SetDock(optionsHeader, Dock.Top); left.Children.Add(optionsHeader); left.Children.Add(new ScrollViewer { Content = options, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var right = new DockPanel(); Grid.SetColumn(right, 1); body.Children.Add(right);
            var summary = new StackPanel(); summary.Children.Add(totals); summary.Children.Add(driveBarsPanel); summary.Children.Add(Caption("Logical file size, not immediate free space. Files sent to the Recycle Bin still use disk space."));
            var actions = new WrapPanel(); summary.Children.Add(actions);
            scan.Content = LabeledIcon("\uE721", "Analyze"); clean.Content = LabeledIcon("\uE74D", "Clean selected");
            foreach (var b in new[] { scan, clean, cancel }) { b.Margin = new Thickness(0, 2, 6, 4); b.Padding = new Thickness(10, 5, 10, 5); actions.Children.Add(b); }
            actions.Children.Add(repSelectStd); actions.Children.Add(repUnselectAll);
            summary.Children.Add(Access());
            scan.Background = Paint("#1459CC"); scan.Foreground = Paint("#FFFFFF"); clean.Background = Paint("#06745C"); clean.Foreground = Paint("#FFFFFF");
            var summaryPanel = Card(summary, "#FFFFFF"); DockPanel.SetDock(summaryPanel, Dock.Top); right.Children.Add(summaryPanel);
            var reportList = new StackPanel();
            reportList.Children.Add(Caption("Analysis report", 15));
            right.Children.Add(new ScrollViewer { Content = reportList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // names and glyph are parallel arrays indexed by group number. choices, lists and
            // reportSections are indexed the same way, so each must have at least eight slots.
            string[] names = ["Recycle Bin", "System", "Web browsers", "Applications & AI tools", "Logs & diagnostics", "Cloud storage (OneDrive)", "Installed games", "Downloads & custom rules"], glyph = ["\uE74D", "\uE770", "\uE774", "\uE71D", "\uE9D9", "\uE753", "\uE7FC", "\uE8B7"];
            for (int i = 0; i < names.Length; i++) {
                choices[i] = new StackPanel(); lists[i] = new StackPanel();
                options.Children.Add(Card(Section(LabeledIcon(glyph[i], names[i]), choices[i], true), "#FFFFFF"));
                var report = Section(LabeledIcon(glyph[i], names[i]), lists[i], true);
                reportSections[i] = report; reportList.Children.Add(Card(report, "#FFFFFF"));
            }
            // Only Border cards whose child is an Expander are counted, so the indexes 0 to 7
            // follow the order the group cards were added.
            int sectionIndex = 0;
            foreach (var card in options.Children.OfType<Border>())
                if (card.Child is Expander sectionExpander)
                    ShowSelectionFeedback(sectionExpander, sectionIndex++);
            // The index is reset so the report cards get the same 0 to 7 indexes as the option
            // cards.
            sectionIndex = 0;
            foreach (var card in reportList.Children.OfType<Border>())
                if (card.Child is Expander sectionExpander)
                    ShowSelectionFeedback(sectionExpander, sectionIndex++);
            var unavailable = new StackPanel(); var unavailableCard = Card(Section("Unavailable on this PC", unavailable, true), "#F7F9FC");
            // Standard rules are listed first in every group, since the sort key is Standard
            // descending.
            foreach (var r in Catalog().Concat(LogAndCacheRules()).Concat(RegistryHistoryRules()).OrderByDescending(r => r.Standard))
            {
                // A rule with a reason becomes a disabled, unchecked box in the unavailable panel.
                // It is never added to rules, so the bulk buttons and the analysis selection never
                // touch it.
                var reason = Unavailable(r);
                var cb = new CheckBox { IsChecked = reason is null && r.Standard, IsEnabled = reason is null, Margin = new Thickness(1, 4, 1, 4), Background = Brushes.Transparent };
                // Non-standard rules get an "Advanced · " label. When CategoryBadge returns null,
                // AppRuleBadge builds the content instead.
                cb.Content = CategoryBadge(r, r.Standard ? r.Name : "Advanced · " + r.Name) ?? AppRuleBadge(r, r.Standard ? r.Name : "Advanced · " + r.Name);
                QuickTip(cb, reason is null ? r.Impact : reason + " " + r.Impact);
                if (reason is not null) { unavailable.Children.Add(cb); continue; }
                choices[r.Group].Children.Add(cb); rules.Add((r, cb));
                // Checking a non-standard box by hand asks for confirmation, and the dialog
                // defaults to No. Declining sets IsChecked back to false, which fires Unchecked
                // and so still invalidates the report. Bulk selection skips the prompt because
                // bulkUpdating is set.
                cb.Checked += (_, _) => { if (bulkUpdating) return; if (!r.Standard && MessageBox.Show(Host, r.Impact + "\n\nInclude this option in analysis? Nothing is deleted yet.", r.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) { cb.IsChecked = false; return; } InvalidateReport(); };
                cb.Unchecked += (_, _) => { if (!bulkUpdating) InvalidateReport(); };
            }
            // The unavailable card is added only when it has entries, and it comes after the eight
            // group cards.
            if (unavailable.Children.Count > 0) options.Children.Add(unavailableCard);
            // The custom rule settings go below group 7's checkboxes, because they are added after
            // the rule loop.
            choices[7].Children.Add(Section("Custom rule settings", new StackPanel { Children = { Caption("File types in Downloads (e.g. .exe;.msi;.zip)"), extensions, Caption("Custom folder: full path and file types (no subfolders)"), folder, customExt } }, true));
            foreach (var x in new[] { extensions, folder, customExt }) x.TextChanged += (_, _) => InvalidateReport();
            AddCoverageOptions();
            // bulkUpdating is cleared in finally so that an exception cannot leave the checkbox
            // handlers muted. The report is invalidated once, after the loop, instead of once per
            // box.
            optSelectStd.Click += (_, _) => {
                bulkUpdating = true;
                try {
                    foreach (var (rule, box) in rules) box.IsChecked = rule.Standard;
                } finally {
                    bulkUpdating = false;
                }
                InvalidateReport();
            };
            optUnselectAll.Click += (_, _) => {
                bulkUpdating = true;
                try {
                    foreach (var (_, box) in rules) box.IsChecked = false;
                } finally {
                    bulkUpdating = false;
                }
                InvalidateReport();
            };
            // Standard report items are checked, except for the "bin", "onedrive" and "games"
            // actions, which stay unchecked. The results are kept, so only the totals are
            // refreshed.
            repSelectStd.Click += (_, _) => {
                bulkUpdating = true;
                try {
                    foreach (var (item, box) in results) box.IsChecked = item.Rule.Standard && item.Rule.Action is not "bin" and not "onedrive" and not "games";
                } finally {
                    bulkUpdating = false;
                }
                UpdateTotals();
            };
            repUnselectAll.Click += (_, _) => {
                bulkUpdating = true;
                try {
                    foreach (var (_, box) in results) box.IsChecked = false;
                } finally {
                    bulkUpdating = false;
                }
                UpdateTotals();
            };
            scan.Click += async (_, _) => await Analyze(); clean.Click += async (_, _) => await Apply(); cancel.Click += (_, _) => RequestCancel();
            status.Text = "Ready to analyze."; RefreshDriveInfo(); UpdateTotals();
        }
        /// <summary>
        /// Clears every group's report list and the results, so findings from earlier options can
        /// no longer be selected. With nothing selected, UpdateTotals then disables the clean
        /// button.
        /// </summary>
        private void InvalidateReport()
        {
            foreach (var groupItems in lists) groupItems.Children.Clear();
            results.Clear();
            status.Text = "Options changed. Run Analyze again.";
            UpdateTotals();
        }
        /// <summary>
        /// Does nothing while cleaningInProgress is set. Files are counted as items with a Path and
        /// no Action, and actions as items with any Action. For example, two checked files of 1,000
        /// bytes each plus one checked action of 5,000 bytes give selectedBytes 7,000, "2 files
        /// selected · 1 actions selected".
        /// </summary>
        private void UpdateTotals()
        {
            if (cleaningInProgress) return;
            foreach (var refresh in selectionFeedback) refresh();
            var selected = results.Where(x => x.box.IsChecked == true).ToArray();
            var selectedBytes = selected.Sum(x => x.item.Bytes);
            var foundBytes = results.Sum(x => x.item.Bytes);
            totals.Text = $"{FormatSize(selectedBytes)} selected  /  {FormatSize(foundBytes)} found\n{selected.Count(x => x.item.Path is not null && x.item.Rule.Action is null):N0} files selected · {selected.Count(x => x.item.Rule.Action is not null):N0} actions selected";
            // Cleaning and the report select buttons are enabled only while current is null, and
            // only when there is something to act on.
            clean.IsEnabled = current is null && selected.Length > 0;
            repSelectStd.IsEnabled = repUnselectAll.IsEnabled = current is null && results.Count > 0;
        }
        /// <summary>
        /// Yields root's subfolder paths that pass SafeDir, each combined with leaf, without
        /// checking that the combined path exists. For example, root C:\Users with subfolder A and
        /// leaf Temp gives C:\Users\A\Temp. The result is empty when root fails SafeDir, and the
        /// enumeration runs lazily, so IO errors surface while iterating.
        /// </summary>
        private static IEnumerable<string> Profiles(string root, string leaf)
            => SafeDir(root) ? Directory.EnumerateDirectories(root).Where(p => SafeDir(p)).Select(p => Path.Combine(p, leaf)) : [];
    }
}
