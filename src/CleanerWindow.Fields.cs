using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static LorsaDex.RegistryWindow;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
    // One entry per result or rule; a group of more than five files shares one box.
    private readonly List<(Item item, CheckBox box)> results = new();
    private readonly List<(Rule rule, CheckBox box)> rules = new();
    // One panel per group, in the order of the group names: report findings and option boxes.
    private readonly StackPanel[] lists = new StackPanel[8], choices = new StackPanel[8];
    private readonly Expander[] reportSections = new Expander[8];
    private readonly StackPanel options = new(), driveBarsPanel = new();
    private readonly TextBlock totals = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { Height = 14, Minimum = 0, Maximum = 1 };
    private readonly Button stopProgress = new() { Content = "Stop", IsEnabled = false, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button scan = new(), clean = new(), cancel = new() { Content = "Cancel", IsEnabled = false };
    private readonly Button optSelectStd = new() { Content = "Select standard", Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 2, 6, 4) };
    private readonly Button optUnselectAll = new() { Content = "Unselect all", Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 2, 6, 4) };
    private readonly Button repSelectStd = new() { Content = "Select standard", Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 2, 6, 4), IsEnabled = false };
    private readonly Button repUnselectAll = new() { Content = "Unselect all", Padding = new Thickness(9, 5, 9, 5), Margin = new Thickness(0, 2, 6, 4), IsEnabled = false };
    private readonly TextBox extensions = new() { Margin = new Thickness(0, 0, 0, 6) }, folder = new() { Margin = new Thickness(0, 0, 0, 4) }, customExt = new() { Margin = new Thickness(0, 0, 0, 6) };
    // The header figures of ShowSelectionFeedback, refreshed by UpdateTotals.
    private readonly List<Action> selectionFeedback = new();
    private bool bulkUpdating, cleaningInProgress;
    private CancellationTokenSource? current;
    // Set by the Recycle Bin action and added to the cleaning summary.
    private string? binSummary;

    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roam = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string LocalLow = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\LocalLow");
    private static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// The file types of "Downloads by file type"; "Other files" takes every file that no other
    /// pattern matches.
    /// </summary>
    private static readonly (string Label, string Pattern)[] DownloadTypes =
    [
        ("Installers", "*.exe|*.msi|*.msix|*.msixbundle|*.appx|*.appxbundle"),
        ("Archives", "*.zip|*.7z|*.rar|*.tar|*.gz|*.tgz|*.bz2|*.xz"),
        ("Disk images", "*.iso|*.img|*.vhd|*.vhdx"),
        ("Documents", "*.pdf|*.doc|*.docx|*.xls|*.xlsx|*.ppt|*.pptx|*.odt|*.rtf|*.txt|*.csv"),
        ("Images", "*.jpg|*.jpeg|*.png|*.gif|*.bmp|*.webp|*.heic|*.tif|*.tiff"),
        ("Videos", "*.mp4|*.mkv|*.mov|*.avi|*.wmv|*.webm"),
        ("Audio files", "*.mp3|*.wav|*.flac|*.m4a|*.aac|*.ogg|*.wma"),
        ("Other files", "*"),
    ];

    private Window Host => Window.GetWindow(this) ?? throw new InvalidOperationException("Cleanup tab is not attached to the main window.");

    private void RequestCancel()
    {
        if (current is null) return;
        current.Cancel();
        stopProgress.IsEnabled = cancel.IsEnabled = false;
        status.Text = "Stopping after the current item...";
    }

    private static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):N2} GiB" :
        bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):N1} MiB" :
        bytes >= 1L << 10 ? $"{bytes / 1024d:N1} KiB" : $"{bytes:N0} bytes";

    /// <summary>
    /// The folder path alone, or nothing when the root folder is unknown.
    /// </summary>
    private static IEnumerable<string> One(string root, string relative) => string.IsNullOrEmpty(root) ? [] : [Path.Combine(root, relative)];

    /// <summary>
    /// The one root of a Downloads or custom-folder rule. A path that is not a full path to a
    /// usable folder on a fixed drive is raised as an IOException, which becomes the rule's note.
    /// </summary>
    private static IEnumerable<string> Fixed(string path) =>
        Path.IsPathFullyQualified(path) && SafeDir(path, true) ? [Path.GetFullPath(path)] : throw new IOException($"\"{path}\" is not an accessible folder on a fixed drive.");

    /// <summary>
    /// One used/free bar per fixed drive; a drive that fails while being read is left out.
    /// </summary>
    private void RefreshDriveInfo()
    {
        driveBarsPanel.Children.Clear();
        foreach (var name in AllFixedDrives())
        {
            try
            {
                var drive = new DriveInfo(name);
                long used = drive.TotalSize - drive.TotalFreeSpace;
                driveBarsPanel.Children.Add(Caption($"{name}  {FormatSize(used)} used · {FormatSize(drive.TotalFreeSpace)} free of {FormatSize(drive.TotalSize)}", 12));
                driveBarsPanel.Children.Add(new ProgressBar { Height = 8, Maximum = drive.TotalSize, Value = used, Margin = new Thickness(0, 0, 0, 6) });
            }
            catch (Exception ex) when (IsIo(ex)) { }
        }
    }

    /// <summary>
    /// Adds "ticked of all" to the section's header: option boxes of the group, or the report's
    /// result boxes of the group when the section is its report card.
    /// </summary>
    private void ShowSelectionFeedback(Expander section, int group)
    {
        var figure = new TextBlock { Foreground = Paint("#475569"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ((Panel)section.Header).Children.Add(figure);
        bool report = section == reportSections[group];
        // Every tick, bulk button, analysis and cleared report ends in UpdateTotals, which runs
        // this again.
        selectionFeedback.Add(() =>
        {
            var boxes = (report ? results.Where(x => x.item.Rule.Group == group).Select(x => x.box).Distinct() : rules.Where(x => x.rule.Group == group).Select(x => x.box)).ToArray();
            figure.Text = boxes.Length == 0 ? "" : $"{boxes.Count(b => b.IsChecked == true):N0} of {boxes.Length:N0} selected";
        });
    }

    /// <summary>
    /// The option's content when CategoryBadge has no badge for it: the app's icon beside the
    /// title, or the title alone.
    /// </summary>
    private UIElement AppRuleBadge(Rule r, string title)
    {
        var text = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, MaxWidth = 205, VerticalAlignment = VerticalAlignment.Center, Foreground = Paint(r.Standard ? "#183047" : "#875216") };
        var icon = CleanupBrandIcon.Get(r.Name, r.Process);
        return icon is null ? text : new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, text } };
    }

    private static void OpenUri(string uri)
    {
        // Shell execute hands links and paths to their registered handler; a missing handler
        // throws Win32Exception.
        using var _ = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens a folder, an executable or a link; a ":::{CLSID}" shell namespace name, such as the
    /// Recycle Bin's, opens as "shell:::{CLSID}".
    /// </summary>
    private static void OpenFolder(string target) => OpenUri(target.StartsWith(":::", StringComparison.Ordinal) ? "shell" + target : target);
}
