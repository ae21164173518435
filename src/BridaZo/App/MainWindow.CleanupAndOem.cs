/*
 * Builds the driver-store cleanup screen and the manufacturer-download card, plus small text,
 * button and header helpers shared by the tool pages. RenderOld turns a list of old packages into
 * a summary card and a row list, and CleanAsync runs StoreCleanup.Remove on a worker thread while
 * progress is marshalled back to the UI. ShotCleanupAsync renders the same three cleanup states
 * from sample data and saves a screenshot of each. LoadOemAsync gathers installable packs and
 * official vendor pages into OemRows. AddOemRow and InstallPackAsync share the _oemBusy flag so
 * that only one install runs at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BridaZo.App.Oem;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    private void RenderOld(StackPanel body, List<OldPackage> found)
    {
        // Rendering replaces whatever the body held, so calling it again after a rescan does not
        // stack old cards.
        body.Children.Clear();
        // An empty result gets its own card and returns early, so the summary and list code below
        // can assume at least one package.
        if (found.Count == 0)
        {
            body.Children.Add(Card(T("No old driver versions found. The driver store is already clean.", 14, true, "CyanBrush"), 14));
            return;
        }

        long total = found.Sum(p => p.Bytes);

        var top = new DockPanel();
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(T(StoreCleanup.Gb(total), 34, true, "BlueBrush"));
        text.Children.Add(T($"can be freed · {found.Count} old driver version(s)", 13, false, "SoftBrush"));

        // The Pro state is read once while the screen is built, so the button text and its click
        // action agree even if the license changes later.
        bool pro = _license.Load().IsPro;
        var clean = Btn(pro ? "Clean now" : "Get Pro to clean", () =>
        {
            // CleanAsync is started without awaiting it; its own try/finally handles failures and
            // resets _cleaning.
            if (pro) { CleanAsync(body, found); return; }
            GoTo("Pro");
        }, true);
        clean.VerticalAlignment = VerticalAlignment.Center;
        clean.Margin = new Thickness(16, 0, 0, 0);
        // The button is docked right and added before the text, so the text, as the last DockPanel
        // child, fills the remaining width.
        DockPanel.SetDock(clean, Dock.Right);
        top.Children.Add(clean);
        top.Children.Add(text);

        var head = new StackPanel();
        head.Children.Add(top);
        if (!pro)
            // The finding is free (the reassurance behind the upgrade), so say so.
            head.Children.Add(T("Finding old drivers is free. Removing them is part of BridaZo Pro.", 12, false, "SoftBrush", new Thickness(0, 10, 0, 0)));
        body.Children.Add(Card(head, 14));

        var list = new StackPanel();
        list.Children.Add(T("Old versions", 15, true, "TextBrush", new Thickness(0, 0, 0, 8)));
        // Only the first 60 packages get rows to keep the list short; for example, 75 found gives
        // 60 rows plus "…and 15 more" below.
        foreach (var p in found.Take(60))
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            var size = T(StoreCleanup.Gb(p.Bytes), 13, true, "TextBrush");
            size.Width = 80; size.TextAlignment = TextAlignment.Right; size.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(size, Dock.Right);
            row.Children.Add(size);

            var cell = new StackPanel();
            // An empty Class is shown as "Driver" so the title never ends in a bare separator.
            cell.Children.Add(T(p.OriginalInf + "  ·  " + (p.Class.Length > 0 ? p.Class : "Driver"), 13, true, "TextBrush"));
            cell.Children.Add(T($"{p.Version} ({p.Date}) → newer copy kept: {p.NewerVersion}", 12, false, "SoftBrush"));
            row.Children.Add(cell);
            list.Children.Add(row);
        }
        if (found.Count > 60)
            list.Children.Add(T($"…and {found.Count - 60} more", 12, false, "SoftBrush"));
        body.Children.Add(Card(list, 14));
    }

    private async Task CleanAsync(StackPanel body, List<OldPackage> found)
    {
        // _cleaning blocks a second run while the first is in progress; it is cleared only in the
        // finally block below.
        if (_cleaning) return;
        if (MsgBox.Show(this, $"Remove {found.Count} old driver version(s) and free {StoreCleanup.Gb(found.Sum(p => p.Bytes))}?\n\nA restore point is created first. Drivers your devices use are never touched.", "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The flag is set only after the user confirms, so cancelling the dialog leaves it false.
        _cleaning = true;
        body.Children.Clear();
        var (box, bar, step) = ProgressBlock("Cleaning old drivers…");
        body.Children.Add(Card(box, 14));

        try
        {
            // Remove runs on a worker thread; its progress callback comes back on that thread, so
            // it must go through Dispatcher.Invoke before touching the bar or step text. The first
            // callback value is multiplied by 100 before it reaches the bar.
            var (removed, freed, refused) = await Task.Run(() => StoreCleanup.Remove(found, (p, s) =>
                Dispatcher.Invoke(() => { Smooth(bar, p * 100, 350); step.Text = Loc.T(s); })));

            // Waits 400 ms, a little longer than the 350 passed to Smooth, before the progress
            // card is replaced by the result.
            await Task.Delay(400);
            body.Children.Clear();
            var done = new StackPanel();
            done.Children.Add(T("✓  " + StoreCleanup.Gb(freed) + " freed", 30, true, "GoodBrush"));
            done.Children.Add(T($"{removed} old driver version(s) removed.", 13, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
            // The line about packages Windows kept appears only when at least one removal was
            // refused.
            if (refused > 0)
                done.Children.Add(T($"Windows kept {refused} because they are still needed.", 13, false, "SoftBrush"));
            body.Children.Add(Card(done, 14));
        }
        catch (Exception e)
        {
            // Any exception replaces the progress card with its message, so the screen is never
            // left showing a frozen bar.
            body.Children.Clear();
            body.Children.Add(Card(T("Cleanup stopped: " + e.Message, 13, false, "SoftBrush"), 14));
        }
        finally { _cleaning = false; }
    }

    private async Task ShotCleanupAsync(string dir)
    {
        // Navigates to the Cleanup page and waits for the UI to settle, then clears what the page
        // built and redraws it from fixed sample data.
        GoTo("Cleanup");
        await Idle();
        await Task.Delay(1500);
        ToolBody.Children.Clear();
        Header("Old driver cleanup", "Every driver update leaves the old version behind in the Windows driver store. BridaZo finds the versions a newer copy has replaced and that no device uses. Removing them frees space; Windows itself refuses anything still in use, and a restore point comes first.");

        var body = new StackPanel();
        ToolBody.Children.Add(body);

        var sample = new List<OldPackage>
        {
            new("oem41.inf", "nv_dispi.inf", "Display", "NVIDIA", "32.0.15.5612", "05/14/2024", "32.0.15.6094", "", 1_421_000_000),
            new("oem38.inf", "nv_dispi.inf", "Display", "NVIDIA", "31.0.15.3640", "06/30/2023", "32.0.15.6094", "", 1_203_000_000),
            new("oem22.inf", "iigd_dch.inf", "Display", "Intel Corporation", "31.0.101.4502", "08/02/2023", "31.0.101.5590", "", 688_000_000),
            new("oem17.inf", "hdxrt.inf", "MEDIA", "Realtek Semiconductor Corp.", "6.0.9239.1", "11/02/2022", "6.0.9773.1", "", 142_000_000),
            new("oem9.inf", "netwtw08.inf", "Net", "Intel", "23.20.0.4", "10/09/2023", "23.160.0.4", "", 61_000_000),
        };
        // RenderOld reads the real license, so the button text in the first screenshot follows the
        // current Pro state.
        RenderOld(body, sample);
        await Idle();
        await Task.Delay(400);
        // Each Shot follows an Idle plus a short delay so layout and rendering have finished
        // before the image is captured.
        Shot(Path.Combine(dir, "cleanup.png"));

        body.Children.Clear();
        var (box, bar, step) = ProgressBlock("Cleaning old drivers…");
        body.Children.Add(Card(box, 14));
        // The progress state is set directly at 63 with a zero third argument, so the bar is
        // captured at that value.
        Smooth(bar, 63, 0);
        step.Text = "Removing nv_dispi.inf 31.0.15.3640…";
        await Idle();
        await Task.Delay(700);
        Shot(Path.Combine(dir, "cleanup-progress.png"));

        body.Children.Clear();
        var done = new StackPanel();
        // The done card uses fixed text rather than values computed from the sample list.
        done.Children.Add(T("✓  3.4 GB freed", 30, true, "GoodBrush"));
        done.Children.Add(T("5 old driver version(s) removed.", 13, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
        body.Children.Add(Card(done, 14));
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "cleanup-done.png"));
    }

    // ------------------------------------------------------- manufacturer

    /// <summary>
    /// The copy-versus-install decision. A manufacturer with a structured catalog gets the
    /// one-click install. Otherwise the official page is offered, opened in the browser.
    /// Everything else fails away silently: this card is extra help on a screen that
    /// already works, never a way for it to break.
    /// </summary>
    private async Task LoadOemAsync()
    {
        try
        {
            // Machine details feed both the catalog lookups and the OS line shown under each
            // installable pack.
            var machine = MachineInfo.Detect();
            OemRows.Children.Clear();

            var installable = new List<OemPack>();
            // Each source has its own try/catch, so one lookup failing still lets the other source
            // and the vendor pages appear.
            try
            {
                var lenovo = await OemCatalogs.FindBestAsync(machine);
                if (lenovo is not null) installable.Add(lenovo);
            }
            catch { }

            try
            {
                // Only the first display device whose ID contains this fixed PCI vendor ID is used
                // for the second catalog lookup.
                var display = _all.FirstOrDefault(d =>
                    d.Category.Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) &&
                    d.Source.DeviceId.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase));
                if (display is not null)
                {
                    var nvidia = await NvidiaProvider.FindAsync(display.Name, machine);
                    if (nvidia is not null) installable.Add(nvidia);
                }
            }
            catch { }

            // Installable packs are added to OemRows before any vendor page, so one-click installs
            // appear at the top.
            foreach (var pack in installable)
            {
                AddOemRow(
                    "Official " + pack.Vendor + " download for your PC",
                    pack.Title + "  ·  " + pack.SizeText + (pack.Date is { } dt ? $"  ·  {dt:yyyy-MM-dd}" : "")
                        + $"\nMatches {(machine.Is64Bit ? "64-bit" : "32-bit")} {machine.OsLabel}. Checked before it is used, installed after a restore point.",
                    "Download and install",
                    () => InstallPackAsync(pack));
            }

            var pages = new List<VendorPage>();

            var board = VendorPages.ForBoard(machine);
            if (board != null) pages.Add(board);

            // Pulls each four-hex-digit vendor ID out of every device ID, upper-cases it and
            // removes duplicates; a device with a null ID is matched as an empty string and yields
            // nothing.
            foreach (var vid in _all
                .Select(d => System.Text.RegularExpressions.Regex.Match(d.Source.DeviceId ?? "", @"VEN_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                .Where(x => x.Success).Select(x => x.Groups[1].Value.ToUpperInvariant()).Distinct())
            {
                // A vendor gets a page only through a device in one of these categories, and that
                // device's name is passed on to the page lookup.
                var sample = _all.FirstOrDefault(d => (d.Source.DeviceId ?? "").Contains("VEN_" + vid, StringComparison.OrdinalIgnoreCase)
                    && d.Category is "DISPLAY" or "NET" or "MEDIA" or "USB" or "HDC" or "SCSIADAPTER");
                if (sample is null) continue;
                var page = VendorPages.ForPciVendor(vid, sample.Name);
                if (page == null) continue;
                // A vendor that already has an installable pack is not offered its web page as
                // well.
                if (installable.Any(i => page.Title.StartsWith(i.Vendor))) continue;
                pages.Add(page);
            }

            // Deduplicate while keeping board > chipset > peripherals order.
            foreach (var page in pages.GroupBy(x => x.Url).Select(g => g.First()).Take(6))
            {
                // The page action starts the browser and returns an already completed task, so it
                // fits the same Func<Task> shape as installs.
                AddOemRow(page.Title, page.Note + " — opens in your browser.", "Open official page", () =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page.Url) { UseShellExecute = true });
                    return Task.CompletedTask;
                });
            }

            // The card is shown only when at least one row was added, so a machine with no matches
            // shows no empty card.
            OemCard.Visibility = OemRows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private void AddOemRow(string title, string text, string button, Func<Task> action)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var btn = new Button { Content = button, Style = (Style)FindResource("PrimaryButton"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        // The handler re-enables its own button in finally, whether the action succeeded or threw.
        btn.Click += async (_, _) =>
        {
            // Helpers can run long (a gigabyte download, an installer that takes
            // minutes). Without this, a second click starts a second install.
            if (_oemBusy) return;
            // The button is disabled before the action runs, so a second click on the same row
            // does nothing until the action ends.
            try { btn.IsEnabled = false; await action(); }
            catch (Exception ex)
            {
                // A failure is logged in full, while the status bar and dialog show only the
                // exception message.
                App.Log("OEM action failed: " + ex);
                Status.Text = "That did not work: " + ex.Message;
                MsgBox.Show(this, "That did not work: " + ex.Message, "BridaZo");
            }
            finally { btn.IsEnabled = true; }
        };
        DockPanel.SetDock(btn, Dock.Right);
        row.Children.Add(btn);

        var col = new StackPanel();
        col.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("CyanBrush"), TextWrapping = TextWrapping.Wrap });
        col.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("SoftBrush"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        row.Children.Add(col);

        OemRows.Children.Add(row);
    }

    /// <summary>Returns true only when already running as administrator.</summary>
    private bool EnsureAdmin()
    {
        // When already elevated this returns true at once and the caller goes on.
        if (Oem.OemInstaller.IsAdministrator()) return true;
        var pick = MsgBox.Show(this, "Installing drivers needs administrator rights.\n\nRestart BridaZo as administrator now?", "BridaZo", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (pick == MessageBoxResult.Yes)
        {
            try
            {
                // The runas verb asks Windows to start the same executable elevated; if that start
                // succeeds, this instance shuts down.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
                Application.Current!.Shutdown();
            }
            catch { Status.Text = "Administrator rights were not granted."; }
        }
        // Also returned after a relaunch, so the caller never installs from the unelevated
        // instance.
        return false;
    }

    private async Task InstallPackAsync(OemPack pack)
    {
        if (!EnsureAdmin()) return;

        var pick = MsgBox.Show(this, $"Download and install the official {pack.Vendor} driver ({pack.SizeText})?\n\nRain Driver first creates a restore point and saves a copy of your current drivers. If either fails, nothing is installed.\n\nWhile it installs, the screen may flicker or the network may briefly disconnect, and a restart may be needed afterwards. Save your work first.", "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (pick != MessageBoxResult.OK) return;

        // Set only after both the admin check and the confirmation pass; it makes AddOemRow ignore
        // clicks on any row until the install ends.
        _oemBusy = true;
        try
        {
            // Both callbacks write to Status through Dispatcher.Invoke; download progress shows as
            // a percentage, for example 0.42 becomes "Downloading… 42%".
            var (ok, message) = await Oem.OemInstaller.InstallAsync(pack,
                s => Dispatcher.Invoke(() => Status.Text = s),
                fraction => Dispatcher.Invoke(() => Status.Text = $"Downloading… {fraction:P0}"));
            // The result is written to history whether or not it succeeded, with the pack title
            // and the returned message.
            HistoryLog.Add(ok ? "Manufacturer download" : "Manufacturer download failed", pack.Title + " — " + message);
            Status.Text = message;
            MsgBox.Show(this, message, "BridaZo");
        }
        finally { _oemBusy = false; }
    }

    // ---------------------------------------------------------------- tools

    private TextBlock T(string text, double size = 13, bool bold = false, string brush = "TextBrush", Thickness? margin = null)
    {
        // The brush argument is a resource key looked up with FindResource; without a margin the
        // text block gets zero margin.
        return new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = (Brush)FindResource(brush), TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0) };
    }

    private Button Btn(string text, Action click, bool primary = false)
    {
        // The primary flag picks between the PrimaryButton and GhostButton styles; size and
        // spacing are the same for both.
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 10, 8), Padding = new Thickness(14, 8, 14, 8), Cursor = System.Windows.Input.Cursors.Hand, Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton") };
        b.Click += (_, _) => click();
        return b;
    }

    private void BuildTool(string tag)
    {
        ToolBody.Children.Clear();
        // Any tag not listed here, null included, falls through to the timeline view.
        switch (tag)
        {
            case "Problems": BuildProblems(); break;
            case "Passport": BuildPassport(); break;
            case "Security": BuildSecurity(); break;
            case "Connectivity": BuildConnectivity(); break;
            case "Policy": BuildPolicy(); break;
            case "Cleanup": BuildCleanup(); break;
            case "Ghosts": BuildGhosts(); break;
            default: BuildTimeline(); break;
        }
    }

    /// <summary>
    /// Adds a title and subtitle to ToolBody without clearing it, so callers clear the body first,
    /// as BuildTool and ShotCleanupAsync do.
    /// </summary>
    private void Header(string title, string sub)
    {
        ToolBody.Children.Add(T(title, 28, true));
        ToolBody.Children.Add(T(sub, 13, false, "SoftBrush", new Thickness(0, 6, 0, 18)));
    }
}
