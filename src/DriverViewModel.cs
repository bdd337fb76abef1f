/*
 * Searches the Windows Update catalog for driver updates that are not installed and lists their
 * title, manufacturer and model, without installing anything. The scan command runs
 * DriverUpdateService.Search on a worker thread, then publishes the sorted rows and a status line.
 * A second command opens the Windows Update settings page. Search creates the COM session,
 * searcher, result and collection in that order and releases all of them in its finally block.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace LorsaDex;

public sealed record DriverOffer(string Title, string Manufacturer, string Model);

public partial class DriverViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit's generator turns these fields into Rows and Status properties that raise change
    /// notifications for binding.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<DriverOffer> rows = Array.Empty<DriverOffer>();
    [ObservableProperty] private string status =
        "Click Search to check the update catalog configured on this PC.";

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Old rows are cleared first so a failed search never leaves stale offers on screen.
        Rows = Array.Empty<DriverOffer>();
        Status = "Searching… Windows Update may take several minutes.";
        try
        {
            // Task.Run keeps the blocking COM search, which can take minutes, off the UI thread.
            var (rows, partial) = await Task.Run(DriverUpdateService.Search);
            Rows = rows;
            Status = partial
                ? $"Partial search: {Rows.Count} offer(s). Also check Windows Update."
                : $"{Rows.Count} offer(s) in the queried catalog. LorsaDex did not install a driver.";
        }
        catch (COMException ex)
        {
            // COM failures show their HRESULT as eight uppercase hex digits.
            Status = $"Windows Update : 0x{ex.HResult:X8} — {ex.Message}";
        }
        catch (Exception ex)
        {
            Status = "Search unavailable: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings URI, and the returned
            // Process, if any, is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo("ms-settings:windowsupdate")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }
}

internal static class DriverUpdateService
{
    internal static (DriverOffer[] Rows, bool Partial) Search()
    {
        dynamic session = null!;
        dynamic searcher = null!;
        dynamic result = null!;
        dynamic updates = null!;
        try
        {
            session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true))
                ?? throw new InvalidOperationException("Windows Update session unavailable.");
            searcher = session.CreateUpdateSearcher();
            // Asks only for driver updates that are neither installed nor hidden.
            result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");
            int code = (int)result.ResultCode;
            // Only result codes 2 and 3 are accepted, and code 3 is reported to the caller as a
            // partial search.
            if (code is not (2 or 3))
                throw new InvalidOperationException($"Windows Update did not complete the search (code {code}).");
            updates = result.Updates;
            int count = (int)updates.Count;
            var rows = new List<DriverOffer>(count);
            for (int i = 0; i < count; i++)
            {
                dynamic? offer = null;
                try
                {
                    // Each item is released in finally even if reading its title throws.
                    offer = updates.Item(i);
                    string title = (string)offer.Title;
                    rows.Add(new DriverOffer(title, Optional(() => offer.DriverManufacturer), Optional(() => offer.DriverModel)));
                }
                finally { Release(offer); }
            }
            return ([.. rows.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)], code == 3);
        }
        finally
        {
            // Released in reverse order of creation; Release skips null, so this also works when
            // creation stopped part-way.
            Release(updates); Release(result); Release(searcher); Release(session);
        }
    }

    /// <summary>
    /// Returns an empty string when the property read throws a COM or binder error or yields
    /// something other than a string.
    /// </summary>
    private static string Optional(Func<object> read)
    {
        try { return read() as string ?? ""; }
        catch (Exception ex) when (ex is COMException or RuntimeBinderException) { return ""; }
    }

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
            Marshal.ReleaseComObject(value);
    }
}
