/*
 * Joins the main window's controls to the work behind them. The sidebar shows one page at a time,
 * and each page is filled as it opens. Click handlers run their readers (Wi-Fi, health, ghosts,
 * cameras, battery, startup, security setup) on a worker thread with Task.Run, then build cards
 * from the results after the await. The fields hold state between handlers. AfterScan drops the
 * plan so the Plan page rebuilds it from the newest scan. The Startup list is read once and reused
 * until refreshed. Handlers that need a scan, an audit or a selected device check for it first and
 * report on a status line instead.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BridaZo.App.Oem;
using BridaZo.App.Tools;
using RainCleaner.Core.Hardware;
using RainCleaner.Core.Network;
using RainCleaner.Core.Startup;

namespace BridaZo.App;

/// <summary>The controls MainWindow.xaml names, each joined to the logic that does its job.</summary>
public partial class MainWindow
{
    /// <summary>What to do: built when the page opens after a scan, dropped by the next scan.</summary>
    private List<PlanAction>? _plan;
    /// <summary>
    /// Set from the tab's position in Money_FilterChanged, so PlanFilter's values must stand in the
    /// same order as the tabs.
    /// </summary>
    private PlanFilter _planFilter = PlanFilter.All;
    /// <summary>The Devices page's Show tabs: 0 all, 1 has driver, 2 needs a driver.</summary>
    private int _deviceShow;
    /// <summary>
    /// Null until the Startup list has been read. ShowMorePages reads it only while it is null, and
    /// Startup_Export refuses to save until then.
    /// </summary>
    private IReadOnlyList<StartupItem>? _startup;
    /// <summary>
    /// First entry of the vendor box; ShownByFilters treats it as "no vendor filter".
    /// </summary>
    private const string AllVendors = "All vendors";

    // ---- sidebar and pages --------------------------------------------------

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Rain AI asks whether it may be used as it opens.
        if (sender == NavAdviser) OpenAi(null, null);
        else OnNav(sender, e);
    }

    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The Security page's line on the rollback file: when it was saved and what it holds.</summary>
    private void ShowRollbackAvailability() => RollbackAvailability.Text = Passport.Load(RollbackFolder) is { } m
        ? $"Saved {m.Created[..Math.Min(10, m.Created.Length)]}: {m.Drivers.Count} third-party drivers." : "Not created yet";

    /// <summary>The pages ShowPage did not know, shown for their sidebar tag and filled as they open.</summary>
    private void ShowMorePages(string tag)
    {
        // Each page's visibility is set from the tag, so only the page matching the tag shows. A
        // tag ShowPage handles shows none of these.
        AiPage.Visibility = Vis(tag == "Ai");
        PlanPage.Visibility = Vis(tag == "Plan");
        SecurityPage.Visibility = Vis(tag == "Audit");
        AboutPage.Visibility = Vis(tag == "About");
        StartupPage.Visibility = Vis(tag == "Startup");
        BatteryPage.Visibility = Vis(tag == "Battery");
        EmailPage.Visibility = Vis(tag == "Email");
        SetupSecurityPage.Visibility = Vis(tag == "SetupSecurity");
        // The floating Rain AI button hides only while the AI page itself is open.
        AiFab.Visibility = Vis(tag != "Ai");
        // LoadPlanAsync only redraws a plan already built; it builds afresh after AfterScan has
        // cleared it.
        if (tag == "Plan") LoadPlanAsync();
        if (tag == "Audit")
        {
            ShowRollbackAvailability();
            // The boot check runs only the first time the page opens, while the holder is still
            // empty; afterwards the earlier reading stays until Security_CheckBoot is run again.
            if (AuditBootHolder.Children.Count == 0) Security_CheckBoot(this, new RoutedEventArgs());
        }
        if (tag == "Startup" && _startup is null) Startup_Refresh(this, new RoutedEventArgs());
        // Unlike the startup and security lists, the battery is read again every time its page
        // opens.
        if (tag == "Battery") LoadBattery();
        if (tag == "SetupSecurity" && SetupSecurityList.Children.Count == 0) SetupSecurity_Refresh(this, new RoutedEventArgs());
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => OnScanAgain(sender, e);

    private void Export_Click(object sender, RoutedEventArgs e) => OnSaveReport(sender, e);

    private void OpenUrl(string url)
    {
        // UseShellExecute lets Windows open a web link or an ms-settings: link with its registered
        // handler; a failure only reaches the Status line.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Status.Text = "Could not open it: " + ex.Message; }
    }

    /// <summary>After a scan: the Home health card, the vendor filter, and a plan to build afresh.</summary>
    private void AfterScan(int problems)
    {
        // The old plan belongs to the previous scan; clearing it makes the next visit to the Plan
        // page rebuild it.
        _plan = null;
        // The vendors are distinct and sorted, with "All vendors" put first; selecting index 0
        // makes the grid show every vendor again after each scan.
        DeviceVendorFilter.ItemsSource = _all.Select(r => r.Vendor).Distinct().Order().Prepend(AllVendors).ToList();
        DeviceVendorFilter.SelectedIndex = 0;
        var health = ScanHealth(problems);
        HomeHealthValue.Text = health.Score.ToString();
        HomeHealthLabel.Text = "My health: " + health.Label;
        HomeVerdictText.Text = string.Join("\n", health.Reasons);
        // Counts come from the shared scan state: _all holds every scanned driver and _items the
        // offered updates.
        HomeCounts.Text = $"{_all.Count} drivers · {_items.Count} update(s) offered · {problems} device problem(s)";
        HeaderRight.Text = "Checked " + DateTime.Now.ToString("HH:mm");
    }

    /// <summary>The scanned drivers' health with <paramref name="problems"/> problem devices: the Home card's and the saved report's score.</summary>
    private HealthResult ScanHealth(int problems) => Health.Compute(_all.Count, _all.Count(x => !x.Source.IsSigned),
        _all.Count(x => x.Status == "Worth a look"), problems, _all.Any(x => x.Name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)));

    // ---- Home ---------------------------------------------------------------

    private void Home_OpenMoney(object sender, RoutedEventArgs e)
    {
        // The neutral risk tab is chosen before the page opens, so the plan shows that tab rather
        // than the one last chosen.
        MoneyRiskNeutral.IsChecked = true;
        GoTo("Plan");
    }

    private void Home_OpenPlan(object sender, RoutedEventArgs e) => GoTo("Plan");

    private void Home_OpenDevices(object sender, RoutedEventArgs e) => GoTo("Devices");

    private void Home_OpenAi(object sender, RoutedEventArgs e) => OpenAi(null, null);

    private void Home_OpenSecurity(object sender, RoutedEventArgs e) => GoTo("SetupSecurity");

    /// <summary>The Tools page's Health check card, cleared for a check that is starting.</summary>
    private void StartHealthCard(string working)
    {
        // The Tools page is opened first, so the card and its working text are visible while the
        // check runs.
        GoTo("Tools");
        ToolsHealthResult.Children.Clear();
        ToolsHealthStatus.Text = working;
    }

    /// <summary>The Wi-Fi adapter as Windows reports it, the connection measured, and what would steady calls.</summary>
    private async void Home_WifiDiag(object sender, RoutedEventArgs e)
    {
        StartHealthCard("Reading the Wi-Fi adapter and measuring the connection…");
        try
        {
            // The tuner's measurement, the connectivity reading and the tuner's advice all run off
            // the UI thread; the tuple is unpacked after the await.
            var (wifi, reading, advice) = await Task.Run(() =>
            {
                var tuner = new InternetTuner();
                var r = tuner.Measure();
                // The first connectivity item whose Area is "Wi-Fi", or null when there is none;
                // in that case no Wi-Fi pair is shown.
                return (Connectivity.Run().FirstOrDefault(i => i.Area == "Wi-Fi"), r, tuner.Advice(r));
            });
            ToolsHealthStatus.Text = "";
            // The adapter's facts and its note are joined one per line, with empty strings
            // dropped.
            if (wifi is not null)
                ToolsHealthResult.Children.Add(Pair("Wi-Fi: " + wifi.Name + " · " + wifi.Status, string.Join("\n", wifi.Facts.Append(wifi.Note).Where(f => f.Length > 0))));
            // A null time means the target did not answer. Values are rounded to whole
            // milliseconds: 12.6 shows as "13 ms".
            string Ms(double? ms) => ms is { } v ? $"{v:0} ms" : "no answer";
            // The adapter name appears in brackets only when known. The link speed is shown in
            // Mbit/s: 866,000,000 bps shows as "866 Mbit/s".
            ToolsHealthResult.Children.Add(Pair("Connection" + (reading.Adapter.Length > 0 ? " (" + reading.Adapter + ")" : ""),
                $"To the router {Ms(reading.GatewayMs)} · to the internet {Ms(reading.InternetMs)} · jitter {Ms(reading.Jitter)}" +
                (reading.LinkSpeedBps is { } bps ? $" · link {bps / 1_000_000} Mbit/s" : "")));
            // Only tips worth making that are not yet applied are kept. The four known ids get a
            // sentence built around their Detail; any other id shows its Detail alone.
            var tips = advice.Where(t => t.Worthwhile && !t.Applied).Select(t => t.Id switch
            {
                "net.tweak.dns" => $"A faster DNS server answers: {t.Detail}.",
                "net.tweak.throttle" => $"Windows holds network traffic back while media plays (throttling index {t.Detail}); turning that off can steady calls.",
                "net.tweak.autotuning" => $"TCP receive-window auto-tuning is \"{t.Detail}\"; Windows' default \"normal\" suits most connections.",
                "net.tweak.flush" => "Clearing Windows' DNS cache (ipconfig /flushdns) helps after the network changed.",
                _ => t.Detail,
            }).ToList();
            ToolsHealthResult.Children.Add(Pair("What could help calls", tips.Count == 0 ? "Nothing stands out." : string.Join("\n", tips)));
            // The history line keeps only the internet time and the jitter.
            HistoryLog.Add("Wi-Fi check", $"internet {Ms(reading.InternetMs)}, jitter {Ms(reading.Jitter)}");
        }
        catch (Exception ex) { ToolsHealthStatus.Text = "The Wi-Fi check failed: " + ex.Message; }
    }

    // ---- What to do ---------------------------------------------------------

    private async void LoadPlanAsync()
    {
        // With a plan already built, sort and filter changes only redraw; nothing is read again.
        if (_plan is not null) { RenderPlan(); return; }
        MoneyPage.Children.Clear();
        MoneyPage.Children.Add(T("Looking at device problems, offered updates and old driver copies…", 13, false, "SoftBrush"));
        try
        {
            // The plan is built on a worker thread from the last scan, the old driver copies found
            // by StoreCleanup, and the explainer for this PC. StoreCleanup's progress reports are
            // ignored.
            _plan = await Task.Run(() => ActionPlan.Build(_scan, StoreCleanup.Find((_, _) => { }), Explainer.ForThisPc()));
            RenderPlan();
        }
        catch (Exception ex)
        {
            MoneyPage.Children.Clear();
            MoneyPage.Children.Add(T("Could not build the list: " + ex.Message, 13, false, "SoftBrush"));
        }
    }

    /// <summary>
    /// Any value other than the three named falls to "Super risky".
    /// </summary>
    private static string SafetyText(Safety s) => s switch
    {
        Safety.Safe => "Safe",
        Safety.NeedsAttention => "Needs attention",
        Safety.Risky => "Risky",
        _ => "Super risky",
    };

    /// <summary>The plan as the Sort box, the risk tab and Hide finished say; each card opens where its action is done.</summary>
    private void RenderPlan()
    {
        // Both are null early on. The Sort box can fire before the XAML has finished loading, and
        // a plan exists only after LoadPlanAsync.
        if (MoneyPage is null || _plan is null) return; // still loading the XAML, or not built yet
        MoneyPage.Children.Clear();
        // With no Sort entry chosen, SelectedIndex is -1 and is raised to 0. The sorted plan is
        // then cut down by the risk tab and by Hide finished.
        var shown = ActionPlan.Filter(ActionPlan.Sort(_plan, (PlanSort)Math.Max(0, MoneySort.SelectedIndex)), _planFilter, MoneyHideDone.IsChecked == true);
        // The empty message says why there is nothing. Either the plan has items the filters hide,
        // or no scan has run, or the scan found nothing to do.
        if (shown.Count == 0)
            MoneyPage.Children.Add(T(_plan.Count > 0 ? "Nothing in this group." : _scan is null ? "Run a scan first: the list is built from it." : "Nothing to do: no device problems, updates or old drivers were found.", 14, true));
        foreach (var a in shown)
        {
            var p = new StackPanel();
            // A finished action keeps its card and gets a check mark, unless Hide finished removed
            // it.
            p.Children.Add(T(a.Title + (a.Done ? "  ✓" : ""), 15, true));
            p.Children.Add(T($"{a.Device} · {a.Type} · {SafetyText(a.Safety)} · priority {a.Priority}", 12, false, "CyanBrush", new Thickness(0, 2, 0, 4)));
            p.Children.Add(T(a.Reason, 12, false, "SoftBrush", new Thickness(0, 0, 0, 10)));
            var row = new WrapPanel();
            // The button goes where the action is carried out. Any other type opens Devices and
            // puts the device name in the search box, after GoTo so the search applies to the page
            // just shown.
            row.Children.Add(a.Type switch
            {
                ActionPlan.Update => Btn("Go to the update", () => GoTo("Home")),
                ActionPlan.Fix => Btn("Open Problems", () => GoTo("Problems")),
                ActionPlan.RemoveOld => Btn("Open old driver cleanup", () => GoTo("Cleanup")),
                _ => Btn("Show in Devices", () => { GoTo("Devices"); DeviceSearchInput.Text = a.Device; }),
            });
            p.Children.Add(row);
            MoneyPage.Children.Add(Card(p, 10));
        }
    }

    private void MoneySort_SelectionChanged(object sender, SelectionChangedEventArgs e) => RenderPlan();

    private void MoneyHideDone_Changed(object sender, RoutedEventArgs e) => RenderPlan();

    /// <summary>
    /// IndexOf counts every child of the panel, not only radio buttons, so the panel must hold only
    /// the tabs.
    /// </summary>
    private void Money_FilterChanged(object sender, RoutedEventArgs e)
    {
        // The tabs stand in PlanFilter's order.
        if (sender is RadioButton rb && rb.Parent is Panel tabs) _planFilter = (PlanFilter)tabs.Children.IndexOf(rb);
        RenderPlan();
    }

    // ---- Devices ------------------------------------------------------------

    /// <summary>The vendor box and the Show tabs; "needs a driver" is a driver worth a look or one an update is offered for.</summary>
    private bool ShownByFilters(DeviceRow r) =>
        (DeviceVendorFilter.SelectedItem is not string v || v == AllVendors || r.Vendor == v)
        && (_deviceShow == 0 || (_deviceShow == 2) == (r.Status == "Worth a look"
            || _items.Any(i => i.InstanceId.Equals(r.Source.DeviceId, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Changing the vendor re-applies both the vendor and the Show filters through ShownByFilters.
    /// </summary>
    private void DeviceVendorFilter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void DeviceFilter_Checked(object sender, RoutedEventArgs e)
    {
        // Here only radio buttons are counted, so the position is 0, 1 or 2 even when the panel
        // holds other controls.
        if (sender is RadioButton rb && rb.Parent is Panel p) _deviceShow = p.Children.OfType<RadioButton>().ToList().IndexOf(rb);
        // While the XAML loads, the first tab is checked before DeviceGrid exists; _deviceShow is
        // still recorded then.
        if (DeviceGrid is not null) ApplyFilter(); // the first tab is checked while the XAML loads
    }

    private void DeviceGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // OnDeviceSelected runs first; the detail lines below are then filled for the same
        // selection.
        OnDeviceSelected(sender, e);
        var r = DeviceGrid.SelectedItem as DeviceRow;
        // The offered update is looked up by device name, and the first match is used.
        var item = r is null ? null : _items.FirstOrDefault(i => i.Device == r.Name);
        SelectedDeviceName.Text = r?.Name ?? "Choose a device above.";
        SelectedDeviceProblem.Text = r?.Why ?? "";
        SelectedDeviceWorthwhile.Text = r is null ? "" : $"{r.Status} · {r.SignedText} · {r.AgeText} old";
        SelectedDeviceReplacement.Text = r is null ? "" : item is null ? "The last scan found nothing newer." : $"{item.NewText} ({item.Source})";
        // Other drivers count as "the same driver" when maker, version and category all match. At
        // most five of their names are shown.
        var same = r is null ? [] : _all.Where(x => x != r && x.Vendor == r.Vendor && x.Version == r.Version && x.Category == r.Category).Select(x => x.Name).ToList();
        SelectedDeviceInside.Text = r is null ? "" : same.Count == 0 ? "Only this device uses this driver." : "The same driver also runs " + string.Join(", ", same.Take(5)) + ".";
        // A version is shown only when the offered update comes from a source other than Windows
        // Update. Otherwise the user is sent to the manufacturer search.
        SelectedDeviceVendorLatest.Text = r is null ? "" : item is { Source: not "Windows Update" } ? item.NewText : "Not read by BridaZo: open the manufacturer driver search below.";
    }

    private void Devices_CopyRow(object sender, RoutedEventArgs e)
    {
        if (DeviceGrid.SelectedItem is not DeviceRow r) { Status.Text = "Choose a device first."; return; }
        try
        {
            // The device instance id is put last on the line, after the name, maker, category,
            // version, date and signature.
            Clipboard.SetText($"{r.Name} — {r.Vendor}, {r.Category}, driver {r.Version} ({r.DateText}), {r.SignedText}, {r.Source.DeviceId}");
            Status.Text = "Copied " + r.Name + ".";
        }
        catch { Status.Text = "Could not use the clipboard."; }
    }

    private void Devices_Action(object sender, RoutedEventArgs e) => GoTo("Plan");

    private void Devices_VendorLatest(object sender, RoutedEventArgs e)
    {
        if (DeviceGrid.SelectedItem is not DeviceRow r) { Status.Text = "Choose a device first."; return; }
        // The maker, the name and the search words are escaped together into one query string.
        OpenUrl("https://www.bing.com/search?q=" + Uri.EscapeDataString(r.Vendor + " " + r.Name + " driver support download"));
    }

    private void Devices_MicrosoftPatch(object sender, RoutedEventArgs e) => OpenUrl("ms-settings:windowsupdate");

    /// <summary>The health check, shown on the Tools page's Health check card.</summary>
    private async void Devices_HealthCheck(object sender, RoutedEventArgs e)
    {
        StartHealthCard("Checking this PC…");
        try
        {
            // HealthCheck.Run reads the health score, the device problems, the Windows drive and
            // the newest restore point in one pass off the UI thread.
            var r = await Task.Run(HealthCheck.Run);
            ToolsHealthStatus.Text = "";
            ToolsHealthResult.Children.Add(Pair($"{r.Health.Score} / 100 · {r.Health.Label}", string.Join("\n", r.Health.Reasons)));
            foreach (var d in r.Problems) ToolsHealthResult.Children.Add(Pair(d.Device.Name + ": " + d.Title, d.Text));
            // Free space is shown only when both the free and the total size were read.
            ToolsHealthResult.Children.Add(Pair("Windows drive " + r.WindowsDrive,
                r.FreeBytes is { } free && r.TotalBytes is { } total ? $"{StoreCleanup.Gb(free)} free of {StoreCleanup.Gb(total)}" : "Could not be read."));
            // The age is shown in whole days, cut down: 2.9 days shows as "2 day(s) ago".
            ToolsHealthResult.Children.Add(Pair("Newest restore point", r.NewestRestorePoint is { } n
                ? $"{n:d MMM yyyy HH:mm}, {(int)(r.RestorePointAge?.TotalDays ?? 0)} day(s) ago" : "None found. System Protection may be off."));
            HistoryLog.Add("Health check", $"{r.Health.Score}/100, {r.Problems.Count} device problem(s)");
        }
        catch (Exception ex) { ToolsHealthStatus.Text = "The health check failed: " + ex.Message; }
    }

    // ---- Tools --------------------------------------------------------------

    private async void Tools_Ghosts(object sender, RoutedEventArgs e) => await RunGhostCheck(ToolsGhostStatus, ToolsGhostResult, 8);

    private void Tools_OpenGhostCheck(object sender, RoutedEventArgs e) => GoTo("Ghosts");

    /// <summary>The ghost check page: every ghost, not only the first few.</summary>
    private void BuildGhosts()
    {
        Header("Driver ghost check", "Loaded drivers and services that match no installed program, by driver file first and then by name. Read-only: nothing is removed or turned off.");
        var status = T("", 12, false, "SoftBrush", new Thickness(0, 0, 0, 10));
        var list = new StackPanel();
        ToolBody.Children.Add(status);
        ToolBody.Children.Add(list);
        // The returned task is discarded, since RunGhostCheck catches its own failures and reports
        // them on the status line. int.MaxValue lists every ghost.
        _ = RunGhostCheck(status, list, int.MaxValue);
    }

    private async Task RunGhostCheck(TextBlock status, StackPanel into, int most)
    {
        into.Children.Clear();
        status.Text = "Reading the installed programs and the drivers and services Windows lists…";
        try
        {
            var r = await Task.Run(GhostCheck.Run);
            // When Windows did not give some of its lists, they are named here, so the counts may
            // leave drivers out.
            status.Text = $"{r.Checked} drivers and services checked against {r.Programs} installed programs: {r.Microsoft} are Microsoft's, {r.ByFile} match a program by file, {r.ByName} by name, {r.Ghosts.Count} match nothing."
                + (r.Unread.Count > 0 ? " Windows did not give " + string.Join(", ", r.Unread) + ", so the check is incomplete." : "");
            foreach (var g in r.Ghosts.Take(most))
                into.Children.Add(Card(Pair($"{g.Name}  ·  {g.Kind}, {g.State}", g.File + "\n" + g.Why), 8));
            // Past the limit, only the number left over is shown: with 8 shown and 11 found, "…and
            // 3 more".
            if (r.Ghosts.Count > most) into.Children.Add(T($"…and {r.Ghosts.Count - most} more on the ghost check page.", 12, false, "SoftBrush"));
            HistoryLog.Add("Ghost check", $"{r.Ghosts.Count} of {r.Checked} match no installed program");
        }
        catch (Exception ex) { status.Text = "The ghost check failed: " + ex.Message; }
    }

    private void Tools_OpenEmailHeader(object sender, RoutedEventArgs e) => GoTo("Email");

    private void Tools_SearchChanged(object sender, TextChangedEventArgs e)
    {
        // With no plan built yet, a plan is made from the scan alone, without old driver copies or
        // explanations, so the search can still run.
        var rows = SearchRow.Build(_all, _plan ?? ActionPlan.Build(_scan, [], []), ToolsSearchInput.Text);
        ToolsSearchGrid.ItemsSource = rows;
        ToolsSearchCount.Text = _all.Count == 0 ? "Run a scan first: the search looks through what it found." : $"{rows.Count} found.";
    }

    private async void Tools_CheckWebcam(object sender, RoutedEventArgs e)
    {
        StartHealthCard("Reading the cameras…");
        try
        {
            var cams = await Task.Run(CameraCheck.Run);
            ToolsHealthStatus.Text = cams.Count == 0 ? "Windows lists no camera on this PC (or did not answer)." : "";
            foreach (var c in cams)
                ToolsHealthResult.Children.Add(Pair(c.Device.Name,
                    (c.InBox ? "Runs on Windows' own driver." : $"Runs on its maker's driver ({c.Driver?.Provider ?? "provider unknown"} {c.Driver?.Version}).") +
                    $"\n{c.ProblemTitle}: {c.ProblemText}"));
        }
        catch (Exception ex) { ToolsHealthStatus.Text = "The camera check failed: " + ex.Message; }
    }

    private void Rain_OpenAi(object sender, RoutedEventArgs e) => OpenAi(null, null);

    private void Rain_OpenChat(object sender, RoutedEventArgs e) => OnAiHealth(sender, e);

    // ---- Rain AI ------------------------------------------------------------

    private void Ai_Send(object sender, RoutedEventArgs e) => OnAiSend(sender, e);

    /// <summary>
    /// Send is enabled only while no question is in flight and the box holds more than spaces.
    /// </summary>
    private void AiAsk_TextChanged(object sender, TextChangedEventArgs e) => AiSend.IsEnabled = !_aiBusy && AiInput.Text.Trim().Length > 0;

    // ---- Security -----------------------------------------------------------

    private void Security_CheckDrivers(object sender, RoutedEventArgs e) => RunAudit(AuditStatus, AuditResults, false);

    private void Security_ExportAudit(object sender, RoutedEventArgs e)
    {
        // The export saves the last kernel driver check; without one there is nothing to write.
        if (_audit is null) { AuditStatus.Text = "Check the kernel drivers first; the file holds that check."; return; }
        SaveText("Save the security audit", "bridazo-security-audit.json", "JSON (*.json)|*.json", Export.Json(_audit, true), AuditStatus);
    }

    private void Security_ExportAuditCsv(object sender, RoutedEventArgs e)
    {
        if (_audit is null) { AuditStatus.Text = "Check the kernel drivers first; the file holds that check."; return; }
        SaveText("Save the driver list", "bridazo-security-audit.csv", "CSV (*.csv)|*.csv", Export.SecurityCsv(_audit), AuditStatus);
    }

    private void Security_CheckBoot(object sender, RoutedEventArgs e)
    {
        AuditBootHolder.Children.Clear();
        AuditBootHolder.Children.Add(T("Reading…", 12, false, "SoftBrush"));
        // ContinueWith passes the finished task to ShowSystemSecurity whether ReadSystem succeeded
        // or threw, so that method shows either outcome.
        Task.Run(SecurityAudit.ReadSystem).ContinueWith(t => ShowSystemSecurity(AuditBootHolder, t));
    }

    private async void Security_CreateRestorePoint(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin()) return;
        RollbackStatus.Text = "Creating a restore point…";
        // RestorePoint.Ensure returns success and a message. The message is shown either way, and
        // a failure goes into the history under its own action.
        var (ok, message) = await Task.Run(() => RestorePoint.Ensure("BridaZo — before driver work"));
        RollbackStatus.Text = message;
        HistoryLog.Add(ok ? "Restore point" : "Restore point failed", message);
        // The restore point line is refreshed without waiting for it.
        _ = LoadRestoreStatAsync();
    }

    /// <summary>Saves the rollback file afresh: a Passport of this PC's drivers in <see cref="RollbackFolder"/>.</summary>
    private async void Security_CaptureRollback(object sender, RoutedEventArgs e)
    {
        // Nothing happens while another tool is running or when EnsureAdmin refuses.
        if (_toolBusy || !EnsureAdmin()) return;
        try
        {
            // The folder is deleted and made again, so the new Passport is saved alone rather than
            // beside the old one's files.
            if (Directory.Exists(RollbackFolder)) Directory.Delete(RollbackFolder, true);
            Directory.CreateDirectory(RollbackFolder);
        }
        catch (Exception ex) { RollbackStatus.Text = "Could not prepare the rollback folder: " + ex.Message; return; }
        RollbackStatus.Text = "";
        await RunGuarded(RollbackStatus, () => CaptureRollbackAsync(sender, e));
        // After the capture, the rollback line is read again from the folder.
        ShowRollbackAvailability();
    }

    /// <summary>Restores the rollback file (Pro); the watchdog's undo is the Home banner's Roll back button.</summary>
    private async void Security_ApplyRollback(object sender, RoutedEventArgs e)
    {
        if (_toolBusy) return;
        // The Pro check comes before EnsureAdmin. A user without Pro is sent to the Pro page, with
        // the free Rescue Bundle route named.
        if (!_license.Load().IsPro)
        {
            RollbackStatus.Text = "Restoring from a Passport is part of BridaZo Pro. (The Rescue Bundle's Restore-Drivers.cmd restores for free.)";
            GoTo("Pro");
            return;
        }
        if (!EnsureAdmin()) return;
        // Nothing is restored unless the user presses OK.
        if (MsgBox.Show(this, "Restore the drivers saved in the rollback file? A restore point is created first.",
            "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunGuarded(RollbackStatus, () => ApplyRollbackAsync(sender, e));
    }

    private async void SetupSecurity_Refresh(object sender, RoutedEventArgs e)
    {
        SetupSecurityList.Children.Clear();
        SetupSecurityList.Children.Add(T("Reading…", 13, false, "SoftBrush"));
        try
        {
            var r = await Task.Run(SecuritySetup.Read);
            SetupSecurityList.Children.Clear();
            var fw = new StackPanel();
            fw.Children.Add(T("Windows Firewall", 16, true));
            // Each firewall profile shows On, Off or TriText's third wording for a value Windows
            // did not report.
            fw.Children.Add(Pair("Domain networks", TriText(r.DomainFirewall, "On", "Off")));
            fw.Children.Add(Pair("Private networks", TriText(r.PrivateFirewall, "On", "Off")));
            fw.Children.Add(Pair("Public networks", TriText(r.PublicFirewall, "On", "Off")));
            SetupSecurityList.Children.Add(Card(fw));
            var who = new StackPanel();
            who.Children.Add(T("Who can sign in", 16, true));
            // A null account list means Windows did not answer, which is shown differently from an
            // empty list.
            if (r.Accounts is null) who.Children.Add(T("Windows did not list the local accounts.", 12, false, "SoftBrush"));
            else foreach (var a in r.Accounts)
                who.Children.Add(Pair(a.Name, (a.Disabled ? "Turned off" : "Can sign in") + " · " + TriText(a.PasswordRequired, "password required", "no password required")));
            who.Children.Add(Pair("Administrators", r.Administrators is null ? "Could not be read." : string.Join(", ", r.Administrators)));
            SetupSecurityList.Children.Add(Card(who));
            var upd = new StackPanel();
            upd.Children.Add(T("Updates", 16, true));
            // The source detail is added after a dash only when there is one.
            upd.Children.Add(Pair("Update source", r.Updates.Source + (r.Updates.SourceDetail.Length > 0 ? " — " + r.Updates.SourceDetail : "")));
            upd.Children.Add(Pair("Drivers and Windows Update", r.Updates.DriversPolicy));
            upd.Children.Add(Pair("Managed PC", r.Updates.Managed));
            SetupSecurityList.Children.Add(Card(upd));
        }
        catch (Exception ex)
        {
            SetupSecurityList.Children.Clear();
            SetupSecurityList.Children.Add(T("Could not read the security setup: " + ex.Message, 13, false, "SoftBrush"));
        }
    }

    // ---- Battery, Email, Startup -------------------------------------------

    private async void LoadBattery()
    {
        BatteryList.Children.Clear();
        BatteryList.Children.Add(T("Reading the battery…", 13, false, "SoftBrush"));
        try
        {
            // The inventory's battery parts are kept, found by their group key; a desktop yields
            // none.
            var parts = await Task.Run(() => HardwareInventory.Read().Where(p => p.Group == "hw.group.battery").ToList());
            BatteryList.Children.Clear();
            if (parts.Count == 0) BatteryList.Children.Add(T("Windows lists no battery: this PC runs on mains power.", 14, true));
            // The reading goes on the title line when there is one. A blank detail is replaced by
            // a sentence, and IsWarning adds the lost-capacity line.
            foreach (var p in parts)
                BatteryList.Children.Add(Card(Pair(p.Name + (p.Reading is { Length: > 0 } r ? "  ·  " + r : ""),
                    (p.Detail.Trim().Length > 0 ? p.Detail.Trim() : "Windows reports no capacity figures for it.") +
                    (p.IsWarning ? "\nIt has lost a good part of its original capacity." : "")), 10));
        }
        catch (Exception ex)
        {
            BatteryList.Children.Clear();
            BatteryList.Children.Add(T("Could not read the battery: " + ex.Message, 13, false, "SoftBrush"));
        }
    }

    private void Email_Check(object sender, RoutedEventArgs e)
    {
        EmailResult.Children.Clear();
        if (EmailHeaderInput.Text.Trim().Length == 0) { EmailResult.Children.Add(T("Paste a header first.", 13, false, "SoftBrush")); return; }
        var r = EmailHeaderCheck.Check(EmailHeaderInput.Text);
        // Builds lines such as "pass for example.com, the sender's own domain"; the domain part
        // appears only when the header named one.
        static string Auth(EmailAuth a, bool aligned) => a.Result + (a.Domain.Length > 0 ? " for " + a.Domain : "") + (aligned ? ", the sender's own domain" : "");
        var p = new StackPanel();
        p.Children.Add(T(r.Verdict, 15, true, "TextBrush", new Thickness(0, 0, 0, 10)));
        p.Children.Add(Pair("From", r.From.Length > 0 ? r.From : "Not in the header."));
        p.Children.Add(Pair("Return path", r.ReturnPathDomain.Length > 0 ? r.ReturnPathDomain : "Not in the header."));
        // The summed lengths are above zero when either the server or the IP is known; the
        // provider is appended only when named.
        p.Children.Add(Pair("Sent by", r.SendingServer.Length + r.SendingIp.Length > 0 ? $"{r.SendingServer} {r.SendingIp}".Trim() + (r.Provider.Length > 0 ? " · " + r.Provider : "") : "Not in the header."));
        p.Children.Add(Pair("SPF", Auth(r.Spf, r.SpfAligned)));
        p.Children.Add(Pair("DKIM", Auth(r.Dkim, r.DkimAligned)));
        // DMARC is never marked as aligned.
        p.Children.Add(Pair("DMARC", Auth(r.Dmarc, false)));
        EmailResult.Children.Add(Card(p));
        // The Tools page keeps the last verdict after the user leaves the Email page.
        ToolsEmailHeaderStatus.Text = "Last header checked: " + r.Verdict;
    }

    private async void Startup_Refresh(object sender, RoutedEventArgs e)
    {
        StartupStatus.Text = "Reading what starts with Windows…";
        try
        {
            // _startup is set before the list is drawn, so Export and ShowMorePages see the new
            // reading.
            _startup = await Task.Run(StartupReader.Read);
            StartupList.Children.Clear();
            foreach (var i in _startup) StartupList.Children.Add(Card(Pair($"{i.Name}  ·  {i.Source}", i.Summary + "\n" + i.Command), 8));
            // The count covers only what StartupReader returned, which leaves out Microsoft's own
            // items.
            StartupStatus.Text = $"{_startup.Count} item(s) start with Windows, Microsoft's own left out.";
        }
        catch (Exception ex) { StartupStatus.Text = "Could not read what starts with Windows: " + ex.Message; }
    }

    private void Startup_Export(object sender, RoutedEventArgs e)
    {
        if (_startup is null) { StartupStatus.Text = "Refresh the list first."; return; }
        SaveText("Save the startup list", "bridazo-startup.txt", "Text (*.txt)|*.txt", StartupReader.Export(_startup), StartupStatus);
    }

    // ---- History, Settings, About --------------------------------------------

    /// <summary>Saves the activity history as CSV; the Devices page's Export… saves its device list instead.</summary>
    private void History_Export(object sender, RoutedEventArgs e)
    {
        // Which list is saved depends on whether the Devices page is visible when the button is
        // pressed.
        if (DevicesPage.IsVisible)
            SaveText("Save the device list", "bridazo-devices.csv", "CSV (*.csv)|*.csv", Export.Csv(["Device", "Maker", "Type", "Driver", "Date", "Signature", "Status"],
                _all.Select(r => new[] { r.Name, r.Vendor, r.Category, r.Version, r.DateText, r.SignedText, r.Status })), Status);
        else
            SaveText("Save the activity history", "bridazo-history.csv", "CSV (*.csv)|*.csv",
                Export.Csv(["Time", "Action", "Detail"], HistoryLog.Read().Select(h => new[] { h.Time, h.Action, h.Detail })), Status);
    }

    private void History_Clear(object sender, RoutedEventArgs e)
    {
        if (MsgBox.Show(this, "Clear BridaZo's activity history on this PC?", "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        HistoryLog.Clear();
        // The list is read again after clearing, so the page shows the emptied history.
        HistoryList.ItemsSource = HistoryLog.Read();
    }

    private void AiSettings_Save(object sender, RoutedEventArgs e)
    {
        // Model and key are trimmed before saving; AskBody sends each one only when it is not
        // blank.
        _settings.AiModel = AiModel.Text.Trim();
        _settings.AiKey = AiKey.Password.Trim();
        _settings.Save();
        Status.Text = "AI settings saved.";
    }

    private void AiKeyShow_Click(object sender, RoutedEventArgs e) =>
        AiKeyStatus.Text = AiKeyInput.Password.Length == 0 ? "Nothing typed yet." : "Typed: " + AiKeyInput.Password;

    private void AiKeySave_Click(object sender, RoutedEventArgs e)
    {
        // The card is shown to administrators only, and only an administrator's save is kept.
        if (!OemInstaller.IsAdministrator()) { AiKeyStatus.Text = "Only an administrator can change the access key."; return; }
        // The key is saved only after the administrator check above; an empty box removes the
        // saved key.
        _settings.AiKey = AiKeyInput.Password.Trim();
        _settings.Save();
        // The AI settings card's key box is given the saved key, so both cards show the same
        // value.
        AiKey.Password = _settings.AiKey;
        AiKeyStatus.Text = _settings.AiKey.Length == 0 ? "Key removed: Rain uses the one built in." : "Key saved on this PC.";
    }
}
