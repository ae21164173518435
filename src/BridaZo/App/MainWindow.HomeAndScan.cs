/*
 * Drives the home screen of the main window: the driver scan with its animated progress ring, the
 * update list and the sidebar page switching, plus the support, report and driver-watchdog
 * helpers. A scan moves the shared _mode field through Scanning, then Results or UpdateToDate, or
 * back to Idle on failure, and the main button's click does whatever the current mode calls for.
 * Scan output is kept in _all (installed drivers) and _items (offered updates), which the report,
 * support text and list pages read later. The constructor fills the controls, and the Loaded
 * handler then starts the scan, offer, license, update and watchdog checks in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RainCleaner.Core.Drivers;
using BridaZo.App.Ai;
using BridaZo.App.Engine;
using BridaZo.App.Oem;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Watchdog banner: shown if the last driver update left devices that
    // worked before not working now. The user can restore the previous
    // drivers in one click. Quiet when there's nothing to report.
    // ------------------------------------------------------------------
    private void CheckWatch()
    {
        // The watchdog record is loaded and checked on a worker thread, and only the banner update
        // goes back to the UI thread through Dispatcher.Invoke.
        _ = Task.Run(() =>
        {
            var rec = Tools.Watchdog.Load();
            if (rec == null) return;
            // RoundtripKind keeps the stored time's kind, so converting it to UTC compares like
            // with like. A time that cannot be parsed, or one older than three days, both end in
            // Clear.
            if (!DateTime.TryParse(rec.Time, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                || DateTime.UtcNow - when.ToUniversalTime() > TimeSpan.FromDays(3))
            {
                Tools.Watchdog.Clear();     // the change stopped mattering days ago
                return;
            }
            // Each entry in bad has a Device name. An empty list means nothing regressed and the
            // banner stays hidden.
            var bad = Tools.Watchdog.Check(rec);
            Dispatcher.Invoke(() =>
            {
                if (bad.Count == 0) return; // still working
                // The record is kept in _watch so the rollback button can act on the same update
                // that the banner describes.
                _watch = rec;
                WatchTitle.Text = $"{bad.Count} device(s) that worked before the last driver update are not working now";
                // At most three device names are listed. With five bad devices, the first three
                // are joined with commas and " and others" is added.
                WatchText.Text = string.Join(", ", bad.Take(3).Select(b => b.Device))
                    + (bad.Count > 3 ? " and others" : "")
                    + ". BridaZo can put the previous drivers back (a restore point was made before the update).";
                WatchBanner.Visibility = Visibility.Visible;
            });
        });
    }

    private async void OnWatchRollback(object sender, RoutedEventArgs e)
    {
        // Returns at once if no banner record is held or another tool is busy. The admin check and
        // the confirmation only run after that.
        if (_watch == null || _toolBusy) return;
        if (!EnsureAdmin()) return;

        var hint = "Restore the previous compatible drivers? Windows decides which matching " +
                   "driver ranks best, so it may keep the newer one.";
        if (MsgBox.Show(this, hint, "BridaZo",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // The button stays disabled while the rollback is awaited, so a second click cannot start
        // a second rollback.
        WatchRollback.IsEnabled = false;
        await RunGuarded(Status, () => RollBackWatchedUpdateAsync(sender, e));
        WatchRollback.IsEnabled = true;
    }

    private void OnWatchDismiss(object sender, RoutedEventArgs e)
    {
        // Clearing the stored record, not just hiding the banner, keeps the next CheckWatch from
        // showing the same warning again.
        Tools.Watchdog.Clear();
        WatchBanner.Visibility = Visibility.Collapsed;
    }

    private void OnCopySupport(object sender, RoutedEventArgs e)
    {
        // Builds a plain-text summary for support: versions, bitness of the process and of
        // Windows, the machine, counts from the last scan and the eight newest history entries.
        // Before any scan, all the counts are zero.
        var m = Oem.MachineInfo.Detect();
        var ver = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        var unsigned = _all.Count(x => !x.Source.IsSigned);
        var worthALook = _all.Count(x => x.Status == "Worth a look");
        var last = string.Join("\n", HistoryLog.Read().Take(8).Select(x => "  " + x.Time + " " + x.Action));
        var report = $"BridaZo {ver} ({(Environment.Is64BitProcess ? "64-bit" : "32-bit")} program, {(m.Is64Bit ? "64-bit" : "32-bit")} Windows)\n" +
                     $"Windows: {Environment.OSVersion.VersionString} · {m.OsLabel}\n" +
                     $"PC: {m.Manufacturer} {m.Model}\n" +
                     $"Drivers scanned: {_all.Count} · unsigned: {unsigned} · worth a look: {worthALook}\n" +
                     $"Administrator: {OemInstaller.IsAdministrator()} · Pro: {_license.Load().IsPro}\n" +
                     $"Last actions:\n{last}";
        // Clipboard.SetText can throw if another program holds the clipboard, so any failure only
        // changes the status text.
        try { Clipboard.SetText(report); Status.Text = "Support info copied. Paste it into your e-mail."; }
        catch { Status.Text = "Could not use the clipboard."; }
    }

    private void OnOpenData(object sender, RoutedEventArgs e)
    {
        // Uses the shared per-machine data folder under CommonApplicationData. Creating it first
        // means Explorer always opens an existing folder, even before anything has been written
        // there.
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo");
        try
        {
            Directory.CreateDirectory(dir);
            // The path is quoted so that a folder path containing spaces reaches Explorer as a
            // single argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch { /* nothing to show yet */ }
    }

    private async void OnSaveReport(object sender, RoutedEventArgs e)
    {
        // A report needs _all from a finished scan, so an empty list stops here with a hint.
        if (_all.Count == 0) { Status.Text = "Press “Check my drivers” first."; return; }
        try
        {
            // Machine detection and the device enumeration run off the UI thread. Only devices
            // with a non-zero ProblemCode count as problems, and that count feeds ScanHealth.
            var (machine, problems) = await Task.Run(() =>
                (Oem.MachineInfo.Detect(), Tools.Pnp.Devices().Where(d => d.ProblemCode != 0).ToList()));
            var health = ScanHealth(problems.Count);
            var path = Tools.Report.Save(Tools.Report.Build(machine, _all, health, problems));
            HistoryLog.Add("Report", path);
            Status.Text = "Report saved: " + path;
            // The saved file is opened with UseShellExecute, so Windows picks the program
            // registered for its file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Status.Text = "Could not save the report: " + ex.Message; }
    }

    private readonly AiClient _ai = new();
    private List<DeviceRow> _all = new();
    /// <summary>
    /// A read-only view of _items, so code that reads _updates always sees the current update list.
    /// </summary>
    private IEnumerable<UpdateItem> _updates => _items; // current list
    /// <summary>
    /// UpdateList is bound to this single collection. Scans clear it and refill it in place instead
    /// of replacing it, which keeps the binding working.
    /// </summary>
    private readonly ObservableCollection<UpdateItem> _items = new();

    private readonly DriverLicense _license = new();
    private LoyaltyOffer _offer = new(false, 0, "none", "");
    private readonly AppSettings _settings = AppSettings.Load();
    private string _updateUrl = "https://vendor.example/driver";

    public MainWindow()
    {
        InitializeComponent();
        // If the assembly has no version, 2.0.0 is shown. ToString(3) keeps only major, minor and
        // build.
        AboutText.Text = "BridaZo " + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "2.0.0")
                         + " (" + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + ")\n"
                         + "Part of the Rain family: Rain Cleaner, BridaZo, RainServer.\n"
                         + "© NorvaRo LTD · vendor.example";
        // The saved settings are copied into the Settings and About controls once, at start-up.
        UpdateList.ItemsSource = _items;
        AutoScanBox.IsChecked = _settings.AutoScan;
        AiModel.Text = _settings.AiModel;
        AiKey.Password = _settings.AiKey;
        // The key card on About is for administrators only.
        AboutAiCard.Visibility = OemInstaller.IsAdministrator() ? Visibility.Visible : Visibility.Collapsed;

        ToolTiles.ItemsSource = new[]
        {
            new ToolTile("Cleanup", "Old driver cleanup · Pro",
                "Free disk space: remove old driver versions Windows keeps after every update."),
            new ToolTile("Passport", "Driver Passport",
                "Save every driver before you reinstall Windows, put them back after."),
            new ToolTile("Security", "Driver security",
                "Kernel protection and known vulnerable or malicious drivers."),
            new ToolTile("Connectivity", "Wi-Fi, Bluetooth, USB",
                "What your adapters report: Wi-Fi generation, WPA3, Bluetooth, USB4."),
            new ToolTile("Policy", "Update policy & firmware",
                "Who controls driver updates on this PC, and your BIOS / UEFI."),
            new ToolTile("Timeline", "Timeline",
                "What changed on this PC in the last 30 days, in time order."),
            new ToolTile("History", "History", "Everything BridaZo did on this PC.")
        };

        // The ring starts empty and uncoloured, and its caption is cleared before the first scan
        // paints anything.
        SetRing(0, null);
        RingSmall.Text = "";
        RefreshPlan();
        ShowPrices();
        Loaded += async (_, _) =>
        {
            // In dev and screenshot mode the automatic scan is skipped. The scan is not awaited so offer, license
            // and update checks start without waiting for it.
            if (!App.DevMode && !App.ShotMode && _settings.AutoScan) _ = ScanAsync();
            LoadRestoreStatAsync();
            // The offer is awaited before the license refresh starts, and the update check is
            // awaited before CheckWatch runs, so the watchdog banner comes last.
            await LoadOfferAsync(null);
            RefreshLicenseAsync();
            await CheckForUpdateAsync();
            CheckWatch();
        };
    }

    // ------------------------------------------------------------------
    // Sidebar navigation
    // ------------------------------------------------------------------
    private void OnNav(object sender, RoutedEventArgs e)
    {
        if (HomePage == null) return; // still wiring up the XAML tree
        // A sender without a string Tag falls back to the Home page.
        ShowPage((sender as RadioButton)?.Tag as string ?? "Home");
    }

    private void ShowPage(string tag)
    {
        // Each main panel is visible only when the tag matches it exactly, so an unknown tag hides
        // all of them.
        HomePage.Visibility = tag == "Home" ? Visibility.Visible : Visibility.Collapsed;
        DevicesPage.Visibility = tag == "Devices" ? Visibility.Visible : Visibility.Collapsed;
        ToolsPage.Visibility = tag == "Tools" ? Visibility.Visible : Visibility.Collapsed;
        BackupsPanel.Visibility = tag == "Backups" ? Visibility.Visible : Visibility.Collapsed;
        HistoryPage.Visibility = tag == "History" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = tag == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        ProPanel.Visibility = tag == "Pro" ? Visibility.Visible : Visibility.Collapsed;
        ShowMorePages(tag);

        // Problems and every tag in ToolTags share one ToolPanel, and BuildTool fills it for the
        // chosen tag. Problems gets no Back button because it is opened from the Home tile, not
        // from the Tools grid.
        var isTool = tag == "Problems" || ToolTags.Contains(tag);
        ToolPanel.Visibility = isTool ? Visibility.Visible : Visibility.Collapsed;
        ToolBack.Visibility = tag == "Problems" ? Visibility.Collapsed : Visibility.Visible;
        if (isTool) { BuildTool(tag); ToolPanel.ScrollToTop(); }

        if (tag == "Backups") LoadBackups();
        if (tag == "History") HistoryList.ItemsSource = HistoryLog.Read();
        // Opening Devices with no scan data starts a scan. This is skipped while a scan is already
        // running.
        if (tag == "Devices" && _all.Count == 0 && _mode != Mode.Scanning) _ = ScanAsync();
    }

    /// <summary>Open a page by sidebar tag from code.</summary>
    private void GoTo(string tag)
    {
        // Tags that have no sidebar entry of their own are mapped before the sidebar is searched.
        if (tag == "Updates") tag = "Home";   // no Updates tab: updates live on Home
        // Tool pages and History sit under the Tools sidebar entry.
        var navTag = ToolTags.Contains(tag) || tag == "History" ? "Tools" : tag;

        foreach (RadioButton rb in Nav.Children.OfType<RadioButton>())
        {
            if ((string)rb.Tag == navTag)
            {
                // The sidebar entry is only marked here: OnNav runs on Click, so setting IsChecked
                // shows nothing and the ShowPage below opens the page either way.
                if (rb.IsChecked != true) rb.IsChecked = true; else break;
                break;
            }
        }
        // Checking a sidebar entry from code raises no Click, so the page is shown here; a tool page
        // or History opens on top of the Tools entry.
        ShowPage(tag);
    }

    // Tool tile to its tool page.
    private void OnToolTile(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button with a string Tag are ignored.
        if ((sender as Button)?.Tag is string tag) ShowPage(tag);
    }

    private void OnToolBack(object sender, RoutedEventArgs e) => ShowPage("Tools");

    private void OnProblemsTile(object sender, System.Windows.Input.MouseButtonEventArgs e) => GoTo("Problems");

    private void OnOpenPassport(object sender, RoutedEventArgs e) => GoTo("Passport");
    private void OnGoPro(object sender, RoutedEventArgs e) => GoTo("Pro");

    /// <summary>The driver-hero ring: brush + sweep fraction (0-1). The sweep
    /// is drawn as arc geometry.</summary>
    private void SetRing(double fraction, Brush? brush = null)
    {
        // The fraction is clamped to 0..1, and values within 0.001 of either end get special
        // shapes, because an arc whose start and end points meet has no well-defined shape.
        fraction = Math.Clamp(fraction, 0, 1);
        if (brush != null) RingArc.Stroke = brush;
        // The ring's centre is at (88, 88) with radius 81.5. The arc starts at the top, at (88,
        // 6.5), and runs clockwise.
        const double cx = 88, cy = 88, r = 81.5;   // circle through the 13px stroke's middle
        if (fraction >= 0.999)
        {
            // A full-circle arc figure is ambiguous (start == end); draw it
            // as a whole ellipse instead.
            RingArc.Data = new EllipseGeometry(new Point(cx, cy), r, r);
            return;
        }
        if (fraction <= 0.001) { RingArc.Data = Geometry.Empty; return; }
        // For example, a fraction of 0.25 gives an angle of π/2 and an end point of (169.5, 88),
        // the right-hand side. A fraction of 0.75 ends at (6.5, 88).
        var angle = fraction * 2 * Math.PI;
        var end = new Point(cx + r * Math.Sin(angle), cy - r * Math.Cos(angle));
        var fig = new PathFigure { StartPoint = new Point(cx, cy - r), IsClosed = false };
        // The large-arc flag is set above half a turn. Without it, a fraction of 0.75 would draw
        // the short 90° arc instead of the 270° one.
        fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, fraction > 0.5, SweepDirection.Clockwise, true));
        RingArc.Data = new PathGeometry(new[] { fig });
    }

    /// <summary>Spin/stop the ring continuously while scanning.</summary>
    private void Spin(bool on)
    {
        // Guarding on _spin means repeated Spin(true) calls keep a single storyboard running and
        // do not stack animations.
        if (on && _spin == null)
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(anim, RingArc);
            // This animates the Angle of a RotateTransform that must already be RingArc's
            // RenderTransform. Otherwise the property path cannot be resolved.
            Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            _spin = new Storyboard();
            _spin.Children.Add(anim);
            // The storyboard is begun as controllable, which is what lets Stop(this) halt it
            // later.
            _spin.Begin(this, true);
        }
        else if (!on && _spin != null)
        {
            _spin.Stop(this);
            _spin = null;
            // Once the storyboard is stopped, RingSpin's angle is set back to 0 so the ring does
            // not stay at a random tilt.
            RingSpin.Angle = 0;
        }
    }

    private void RingText(string icon, string big, string small, Brush color = null)
    {
        // Passing null for icon or big collapses that text element. The small caption is always
        // set, even when it is empty.
        RingIcon.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;
        RingBig.Visibility = big == null ? Visibility.Collapsed : Visibility.Visible;
        if (icon != null) { RingIcon.Text = icon; RingIcon.Foreground = color ?? (Brush)FindResource("BlueBrush"); }
        if (big != null) { RingBig.Text = big; RingBig.Foreground = color ?? (Brush)FindResource("TextBrush"); }
        RingSmall.Text = small;
    }

    /// <summary>
    /// FindResource throws if the key is not found, so every key passed here must exist in the
    /// window's resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>Glide a progress bar to a value instead of jumping.</summary>
    private static void Smooth(ProgressBar bar, double value, int ms = 350)
    {
        // The target is clamped to 0..Maximum. Calling with ms = 0, as ScanAsync does, snaps the
        // bar at once, and a new call replaces any glide still in progress.
        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(Math.Clamp(value, 0, bar.Maximum),
            TimeSpan.FromMilliseconds(ms)) { EasingFunction = new QuadraticEase() });
    }

    private async void OnScanAgain(object sender, RoutedEventArgs e) => await ScanAsync();

    private void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        GoTo("Home");
        _ = ScanAsync();
    }

    private async void OnMainButton(object sender, RoutedEventArgs e)
    {
        // The one main button does whatever the current mode calls for. Any mode not listed,
        // including Done without a pending restart, starts a new scan.
        switch (_mode)
        {
            case Mode.Results:
                // Only items that are both selected and ready are passed to the update.
                var picked = _items.Where(i => i.Selected && i.IsReady).ToList();
                await UpdateAsync(picked, true);
                break;
            case Mode.Done when _restartNeeded:
                HistoryLog.Add("Restart", "Requested after a driver update");
                try
                {
                    // shutdown /r /t 3 restarts Windows after three seconds and shows the quoted
                    // message. The history entry is written before the restart is attempted.
                    Process.Start(new ProcessStartInfo(Tools.Pnp.Resolve("shutdown.exe"), "/r /t 3 /c \"BridaZo: finishing driver updates\"")
                    { UseShellExecute = false, CreateNoWindow = true });
                }
                catch (Exception ex) { Status.Text = "Windows did not restart: " + ex.Message; }
                break;
            default:
                await ScanAsync();
                break;
        }
    }

    // ------------------------------------------------------------------
    // Scan
    // ------------------------------------------------------------------
    private async Task ScanAsync()
    {
        // Returns without doing anything while a scan or an update is running. _mode is set before
        // the first await, so a second click cannot slip in.
        if (_mode is Mode.Scanning or Mode.Updating) return;
        _mode = Mode.Scanning;
        _restartNeeded = false;
        // The previous update list is emptied and its block hidden, so stale results are not shown
        // during the new scan.
        _items.Clear();
        UpdatesBlock.Visibility = Visibility.Collapsed;

        HeroTitle.Text = "Scanning your drivers…";
        HeroSub.Text = "Reading the drivers installed on this PC…";
        HeroBar.Visibility = Visibility.Visible;
        Smooth(HeroBar, 0, 0);
        MainButton.IsEnabled = false;
        MainButton.Content = "Scanning…";
        SecondButton.Visibility = Visibility.Collapsed;

        SetRing(0.25, Res("BlueBrush"));
        Spin(true);
        RingText(null, "0%", "scanning");
        Status.Text = "Scanning…";

        try
        {
            // The progress callback posts to the UI thread through Dispatcher.Invoke, so the scan
            // may report from any thread.
            var result = await DriverScan.RunAsync((pct, step) => Dispatcher.Invoke(() =>
            {
                Smooth(HeroBar, pct);
                HeroSub.Text = step;
                RingBig.Text = pct + "%";
            }));

            _scan = result;
            // Rows are sorted by category, then by name, and the Devices page filter works on this
            // list.
            _all = result.Installed.Select(d => new DeviceRow(d)).OrderBy(x => x.Category).ThenBy(x => x.Name).ToList();
            if (App.ShotMode) // stable screenshot library: virtual machines out
                _all = _all.Where(x => !System.Text.RegularExpressions.Regex.IsMatch(x.Name + " " + x.Vendor, "Red Hat|VirtIO|QEMU|KVM|Virtual|Hyper-V|VMware|Basic Display", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
            // The order below matters: the counts, problems and filter are all set before
            // ShowScanResult picks the final mode and the ring state.
            foreach (var u in result.Updates) _items.Add(u);
            StatDrivers.Text = _all.Count.ToString();
            ShowProblems(result.Problems);
            DevicesSub.Text = $"{_all.Count} drivers on this PC. Select one to see what it is and why it has its status.";
            AfterScan(result.Problems);
            ApplyFilter();

            HistoryLog.Add("Scan", $"{_all.Count} drivers, {result.Updates.Count} updates offered, " +
                $"{result.Problems} device problems" + (result.WuError == null ? "" : " (Windows Update: " + result.WuError + ")"));
            ShowScanResult();
            // The manufacturer check is started but not awaited, so the results are already on
            // screen when it runs.
            LoadOemAsync();               // manufacturer check runs after, never blocks the result
        }
        catch (Exception ex)
        {
            App.Log("scan failed: " + ex);
            // On failure the mode goes back to Idle, so the main button's default case retries the
            // scan.
            _mode = Mode.Idle;
            Spin(false);
            SetRing(0, null);
            RingText("\uE7BA", null, "", Res("WarnBrush"));
            HeroTitle.Text = "The scan did not finish";
            HeroSub.Text = ex.Message;
            MainButton.Content = "Try again";
            Status.Text = "Scan failed.";
        }
        finally
        {
            // Runs on both success and failure: the button is enabled again and the progress bar
            // is hidden.
            MainButton.IsEnabled = true;
            HeroBar.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowProblems(int n)
    {
        // Zero problems shows "None" with the good brushes, and any other count shows the number
        // with the warning brushes.
        StatProblems.Text = n == 0 ? "None" : n.ToString();
        ProblemsIcon.Text = n == 0 ? "\uE73E" : "\uE7BA";
        ProblemsIcon.Foreground = n == 0 ? Res("GoodBrush") : Res("WarnBrush");
        ProblemsIconBox.Background = n == 0 ? Res("GoodSoftBrush") : Res("WarnSoftBrush");
    }

    private void ShowScanResult()
    {
        Spin(false);
        // The mode is chosen only by the number of offered updates. Zero updates means UpToDate,
        // even when Windows Update could not be reached.
        var count = _items.Count;
        var time = "Checked " + DateTime.Now.ToString("HH:mm");

        if (count == 0)
        {
            _mode = Mode.UpToDate;
            SetRing(1, Res("GoodBrush"));
            RingText("\uE73E", null, time, Res("GoodBrush"));
            // A non-null WuError changes the wording to say the result is incomplete, not that the
            // drivers are up to date.
            HeroTitle.Text = _scan?.WuError == null ? "Your drivers are up to date" : "No updates found";
            HeroSub.Text = _scan?.WuError == null
                ? $"Windows Update and the hardware makers offer nothing newer for the {_all.Count} " +
                  "drivers on this PC. Nothing to do."
                : $"Windows Update could not be reached ({_scan.WuError}), so this result is " +
                  "incomplete. Check the internet connection and scan again.";
            MainButton.Content = "Scan again";
            SecondButton.Visibility = Visibility.Collapsed;
            Status.Text = $"Scan complete — {_all.Count} drivers, no updates.";
        }
        else
        {
            _mode = Mode.Results;
            SetRing(1, Res("WarnBrush"));
            RingText(null, count.ToString(), count == 1 ? "update found" : "updates found", Res("WarnBrush"));
            HeroTitle.Text = count == 1 ? "1 driver can be updated" : $"{count} drivers can be updated";
            // Lists each distinct update source once, joined with "and".
            HeroSub.Text = "Found for this exact PC by " + string.Join(" and ", _items.Select(i => i.Source).Distinct()) +
                           ". BridaZo makes a restore point and a copy of your current drivers first, then installs them one by one.";
            UpdatesBlock.Visibility = Visibility.Visible;
            // Every update starts out selected, and RefreshMainButton then shows the label and
            // count that match.
            SelectAllBox.IsChecked = true;
            RefreshMainButton();
            SecondButton.Visibility = Visibility.Visible;
            Status.Text = $"Scan complete — {_all.Count} drivers, {count} update(s) available.";
        }
    }

    /// <summary>Button 1 label and state for the results screen.</summary>
    private void RefreshMainButton()
    {
        // Only the results screen uses this label, so in any other mode the button is left alone.
        if (_mode != Mode.Results) return;
        var chosen = _items.Count(i => i.Selected && i.IsReady);
        var ready = _items.Count(i => i.IsReady);
        UpdatesHeader.Text = $"Available updates ({ready})";
        // When every ready item is chosen, including the case where none are ready, the label
        // reads "Update all". The button is enabled only if at least one item is chosen.
        MainButton.Content = chosen == ready ? "Update all" : $"Update selected ({chosen})";
        MainButton.IsEnabled = chosen > 0;
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        // Items that are not ready are skipped, so their Selected state never changes from here.
        foreach (var i in _items.Where(x => x.IsReady)) i.Selected = SelectAllBox.IsChecked == true;
        RefreshMainButton();
    }

    private void OnItemCheck(object sender, RoutedEventArgs e)
    {
        // The box is checked only when every ready item is selected. All returns true for an empty
        // set, so with no ready items the box shows as checked.
        SelectAllBox.IsChecked = _items.Where(i => i.IsReady).All(i => i.Selected);
        RefreshMainButton();
    }
}
