/*
 * Builds three tool pages in the main window: device problems, Driver Passport, and a 30-day
 * timeline. Each builder adds its controls to ToolBody. Slow reads and commands run on the thread
 * pool, and results are applied back on the UI thread. Problem-card commands and Passport actions
 * share the _toolBusy flag through RunGuarded, so only one of them runs at a time. Passport
 * actions that succeed call RebuildPassport, which redraws the whole page with a result message at
 * the bottom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A placeholder is shown first and replaced once the query returns. Because the method is
    /// async void, every failure must be caught here; the catch clears the list and shows the
    /// exception message in place of the cards.
    /// </summary>
    private async void BuildProblems()
    {
        Header("Problems", "Devices Windows reports as not working, what the code means, and safe things to try. Diagnosis — not a promise of a fix.");
        var list = new StackPanel();
        ToolBody.Children.Add(list);
        list.Children.Add(T("Checking devices…", 13, false, "SoftBrush"));
        try
        {
            // Task.Run keeps the WPF thread responsive. The await resumes on the UI thread, so the
            // list can be changed directly afterwards.
            var devices = await System.Threading.Tasks.Task.Run(Pnp.Devices);
            list.Children.Clear();
            // This treats the query as failed only when WmiFailed is set and no devices came back.
            // If WMI failed but some devices were returned, the page goes on and shows what it
            // has.
            if (Pnp.WmiFailed && devices.Count == 0)
            {
                list.Children.Add(T("Windows did not answer the device query, so BridaZo cannot say whether anything is wrong. Restart the PC and try again.", 13, false, "SoftBrush"));
                return;
            }
            // A ProblemCode of 0 counts as working; any other value gets a card.
            var bad = devices.Where(d => d.ProblemCode != 0).ToList();
            if (bad.Count == 0)
            {
                list.Children.Add(new Border { Style = (Style)FindResource("Card"),
                    Child = T("No device problems found. Everything Windows can see is working.", 14, true, "CyanBrush") });
                return;
            }
            // Driver entries, system facts and the update-policy check are read only when at least
            // one device has a problem. They are awaited one after another.
            var drivers = await System.Threading.Tasks.Task.Run(Pnp.Drivers);
            var sys = await System.Threading.Tasks.Task.Run(SecurityAudit.ReadSystem);
            var excluded = await System.Threading.Tasks.Task.Run(
                () => Explainer.PolicyExcludesDrivers(UpdatePolicy.Read()));
            foreach (var d in bad)
            {
                var card = ProblemCard(d);
                // Driver entries are matched by InstanceId, ignoring case. When nothing matches,
                // drv is null and is passed on to FactsFor as is.
                var drv = drivers.FirstOrDefault(x => x.InstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase));
                var guesses = Explainer.Explain(Explainer.FactsFor(d, drv, sys, excluded));
                // The pattern match relies on ProblemCard making its Border's Child a StackPanel.
                // If no guesses come back, the card is shown without an evidence block.
                if (guesses.Count > 0 && (card.Child is StackPanel cp))
                {
                    var evid = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                    evid.Children.Add(T("What this PC's facts say", 12, true, "CyanBrush"));
                    foreach (var g in guesses)
                    {
                        evid.Children.Add(T(g.Text, 12, false, "TextBrush", new Thickness(0, 4, 0, 0)));
                        evid.Children.Add(T("Based on: " + g.Basis, 11, false, "SoftBrush", new Thickness(0, 1, 0, 0)));
                    }
                    // Index 3 puts the evidence after the name, title and meaning, which are the
                    // first three children ProblemCard adds, and before the button row. If
                    // ProblemCard changes that order, this index must change too.
                    cp.Children.Insert(3, evid);
                }
                list.Children.Add(card);
            }
        }
        catch (Exception ex) { App.Log("problems failed: " + ex); list.Children.Clear(); list.Children.Add(T("Could not read the devices: " + ex.Message, 13, false, "SoftBrush")); }
    }

    /// <summary>
    /// Pnp.Explain turns the problem code into a title, a meaning and a list of action keys. Each
    /// known key becomes one button, and keys the switch does not list are ignored. The first
    /// button added gets true as Btn's third argument; later ones get false.
    /// </summary>
    private Border ProblemCard(PnpDevice d)
    {
        var (title, meaning, actions) = Pnp.Explain(d.ProblemCode);
        var s = new StackPanel();
        s.Children.Add(T(d.Name, 16, true));
        s.Children.Add(T(title, 13, true, "CyanBrush", new Thickness(0, 4, 0, 0)));
        s.Children.Add(T(meaning, 12, false, "SoftBrush", new Thickness(0, 4, 0, 10)));
        var row = new WrapPanel();
        // One result line per card, shared by all of that card's command buttons, so a newer
        // command's message replaces an older one.
        TextBlock? result = T("", 12, false, "SoftBrush", new Thickness(0, 10, 0, 0));
        bool first = true;
        foreach (var a in actions.Where(a => Pnp.HasDeviceCommands || a is "wu" or "passport"))
        {
            switch (a)
            {
                case "rescan":
                    // pnputil's exit code decides the message: 0 means success, and anything else
                    // gives the failure text.
                    row.Children.Add(Btn("Rescan hardware", () => ToolRun(result, "Rescanning…",
                        () => Pnp.Run("pnputil.exe", "/scan-devices", 600000).Code == 0
                            ? "Hardware rescanned. Come back to this page to see if it changed."
                            : "The rescan did not complete."), first));
                    first = false;
                    break;
                case "restart":
                    row.Children.Add(Btn("Restart this device", () => ToolRun(result, "Restarting the device…",
                        () => Pnp.Run("pnputil.exe", $"/restart-device \"{d.InstanceId}\"", 600000).Code == 0
                            ? "The device was restarted. Check again."
                            : "Windows could not restart it (it may need a full PC restart)."), first));
                    first = false;
                    break;
                case "enable":
                    row.Children.Add(Btn("Enable this device", () => ToolRun(result, "Enabling…",
                        () => Pnp.Run("pnputil.exe", $"/enable-device \"{d.InstanceId}\"", 600000).Code == 0
                            ? "The device was enabled."
                            : "Windows could not enable it."), first));
                    first = false;
                    break;
                case "wu":
                    // The button switches to the Updates page and then calls the check handler
                    // directly, with a fresh RoutedEventArgs in place of a real click.
                    row.Children.Add(Btn("Search Windows Update", () => { GoTo("Updates"); OnCheckUpdates(this, new RoutedEventArgs()); }, first));
                    first = false;
                    break;
                case "passport":
                    row.Children.Add(Btn("Check my Passport", () => GoTo("Passport"), first));
                    first = false;
                    break;
            }
        }
        // This shows when device commands are unavailable and at least one of the filtered-out
        // command keys was suggested.
        if (!Pnp.HasDeviceCommands && actions.Any(a => a is "rescan" or "restart" or "enable"))
            s.Children.Add(T("Rescan / restart buttons need Windows 10 version 2004 or newer. On this Windows, restart the PC or use Device Manager.", 11, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
        s.Children.Add(row);
        s.Children.Add(result);
        // Hand the whole thing to Rain AI for a plain-English explanation and a sane next step.
        var ask = Btn("✦ Ask Rain AI about this", () => OpenAi(
            $"This device has a problem: {d.Name}, {title}. What does it mean for my PC and what should I try, in order?",
            _all.FirstOrDefault(r => r.Source.DeviceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase))), false);
        // The AI button goes last in the row, after every action button.
        row.Children.Add(ask);
        // Child is the StackPanel built above, which BuildProblems depends on when it inserts
        // evidence.
        return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = s };
    }

    /// <summary>
    /// Runs one tool action at a time. If _toolBusy is already set, the body is skipped silently.
    /// Any exception is logged, shown in the given status line and added to the history. The
    /// finally block clears the flag even after a failure. The check and the set run on the UI
    /// thread before the first await, so two clicks cannot both get past them.
    /// </summary>
    private async System.Threading.Tasks.Task RunGuarded(TextBlock status, Func<System.Threading.Tasks.Task> body)
    {
        if (_toolBusy) return;
        _toolBusy = true;
        try { await body(); }
        catch (Exception ex)
        {
            App.Log("tool failed: " + ex);
            status.Text = "That did not work: " + ex.Message;
            HistoryLog.Add("Tool failed", ex.Message);
        }
        finally { _toolBusy = false; }
    }

    /// <summary>
    /// Admin rights are checked before the busy guard. The null-forgiving operators assume a result
    /// line was passed, which ProblemCard does for every card. The work runs on the thread pool,
    /// and its returned message is both shown and recorded under "Problem Doctor". Exceptions from
    /// the work surface through RunGuarded's catch.
    /// </summary>
    private async void ToolRun(TextBlock? result, string working, Func<string> work)
    {
        if (!EnsureAdmin()) return;
        await RunGuarded(result!, async () =>
        {
            result!.Text = working;
            var msg = await System.Threading.Tasks.Task.Run(work);
            result.Text = msg;
            HistoryLog.Add("Problem Doctor", msg);
        });
    }

    // ---- Driver Passport --------------------------------------------------

    private void BuildPassport()
    {
        // One status line is shared by every Passport action on the page. It is added after the
        // cards, so progress and errors appear below them.
        Header("Driver Passport", "Save a verified copy of this PC's drivers before you reinstall Windows — and put them back afterwards, network first.");
        var status = T("", 12, false, "SoftBrush", new Thickness(0, 12, 0, 0));

        // The warning about older driver tools is only added when ModernPnpUtil is false, and it
        // sits above the cards.
        if (!Pnp.ModernPnpUtil)
            ToolBody.Children.Add(T("This Windows has the older driver tools. Passport works, but the copy is taken straight from the driver store; please check the result before you rely on it.", 12, false, "SoftBrush", new Thickness(0, 0, 0, 12)));

        var before = new StackPanel();
        before.Children.Add(T("Before you reinstall", 16, true));
        before.Children.Add(T("Creates a Passport: hardware list, driver versions and a copy of every third-party driver, each file checksummed. Keep the folder on a USB stick or another drive.\nIt saves Windows driver packages only — maker apps, control panels (for example a graphics control panel or touchpad utility) and firmware tools are not included and may need to be downloaded again.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 12)));
        var b1 = new WrapPanel();
        b1.Children.Add(Btn("Create Passport", () => PassportCreate(status), true));
        b1.Children.Add(Btn("Create Rescue Bundle on a USB stick…", () => RescueCreate(status)));
        // Same as Create Passport, but with pick set to true, so a folder picker chooses the root
        // in place of DefaultRoot.
        b1.Children.Add(Btn("Create in a folder…", () => PassportCreate(status, true)));
        before.Children.Add(b1);
        ToolBody.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Child = before });

        var after = new StackPanel();
        after.Children.Add(T("After you reinstall", 16, true));
        after.Children.Add(T("Point BridaZo at your Passport. It checks every file, then restores network and storage drivers first, then the rest. Windows still decides which driver is best for each device; anything not needed is skipped. Pro.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 12)));
        var b2 = new WrapPanel();
        b2.Children.Add(Btn("Restore from a Passport…", () => PassportRestore(status), true));
        after.Children.Add(b2);
        ToolBody.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Child = after });

        ToolBody.Children.Add(BuildCompareCard(status));
        ToolBody.Children.Add(BuildRollbackCard(status));
        ToolBody.Children.Add(status);

        // What we have already saved, so nobody is hunting for the folder.
        var saved = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        saved.Children.Add(T("Passports on this PC", 14, true));
        try
        {
            // Folders made by PassportCreate end in a yyyyMMdd-HHmm stamp, so a descending string
            // sort lists the newest first.
            var items = Directory.Exists(Passport.DefaultRoot)
                ? Directory.GetDirectories(Passport.DefaultRoot).OrderByDescending(x => x).ToList()
                : new List<string>();
            if (items.Count == 0) saved.Children.Add(T("None yet.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 0)));
            // At most the eight newest folders are examined. Folders for which Load returns null
            // are skipped, so fewer lines than that can appear.
            foreach (var f in items.Take(8))
            {
                var m = Passport.Load(f);
                if (m == null) continue;
                // Each line shows the first ten characters of Created, the model, the driver
                // count, the bitness and the folder path.
                saved.Children.Add(T($"{m.Created[..10]}  ·  {m.Model}  ·  {m.Drivers.Count} drivers  ·  {(m.Is64Bit ? "64" : "32")}-bit  ·  {f}", 12, false, "SoftBrush", new Thickness(0, 4, 0, 0)));
            }
        }
        catch { }
        // The saved list is added even if reading it threw, since the empty catch just stops
        // filling it.
        ToolBody.Children.Add(saved);
    }

    /// <summary>A folder picker.</summary>
    private string? PickFolder(string title)
    {
        // WPF has no folder picker before .NET 8, so the WinForms one is used.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = title };
        // Cancel, or any result other than OK, returns null, and every caller treats null as "stop
        // without doing anything".
        return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
    }

    /// <summary>
    /// Admin rights and the busy flag are checked before the picker opens, so no dialog appears
    /// while another tool is running. The folder name uses local time to the minute, so two creates
    /// in the same minute under the same root get the same name. Progress callbacks come from the
    /// worker thread and are marshalled with Dispatcher.Invoke, with an ellipsis appended.
    /// </summary>
    private async void PassportCreate(TextBlock status, bool pick = false)
    {
        if (!EnsureAdmin() || _toolBusy) return;
        var root = Passport.DefaultRoot;
        if (pick) { var f2 = PickFolder("Choose where to save the Passport (a USB stick is ideal)"); if (f2 == null) return; root = f2; }
        // For example, a Passport made at 14:05 is named BridaZo-Passport- followed by the date
        // and -1405.
        var folder = Path.Combine(root, "BridaZo-Passport-" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
        bool done = false;
        string text = "";
        await RunGuarded(status, async () =>
        {
            var m = await System.Threading.Tasks.Task.Run(() =>
                Passport.Create(folder, x => Dispatcher.Invoke(() => status.Text = x + "…")));
            // On failure the error message stays in the status line; on success the status is
            // cleared, because the rebuilt page shows the summary instead.
            status.Text = m.Ok ? "" : m.Message;
            if (!m.Ok) return;
            // Manifest is dereferenced without a null check, which relies on Create setting it
            // whenever Ok is true.
            text = $"Passport saved: {m.Manifest!.Drivers.Count} drivers, hardware list, checked list and checksums in {folder}.\n\n" +
                   "Graphics and maker control panels do not usually ship inside Windows driver packages, so Passport does not try to pick an installer for you. The PassportFlow-README.txt in that folder explains where to find the control panel (nowhere online has 200 control panels ready to download).\n\n" +
                   "Before a reinstall, copy that whole folder to a USB stick. After Windows is up, run Pro → Restore from Passport and point it at the folder.";
            done = true;
        });
        // The rebuild happens after RunGuarded returns, so _toolBusy is already clear when the new
        // page is drawn.
        if (done) RebuildPassport(text);
    }

    private async void RescueCreate(TextBlock status)
    {
        if (!EnsureAdmin() || _toolBusy) return;
        var drive = PickFolder("Choose the USB stick or folder for the rescue bundle");
        if (drive == null) return;
        string text = "";
        await RunGuarded(status, async () =>
        {
            // The tuple gives success, an error message and the bundle path. Progress is
            // marshalled to the UI thread as in PassportCreate.
            var (ok, message, path) = await System.Threading.Tasks.Task.Run(() => RescueBundle.Create(drive, x => Dispatcher.Invoke(() => status.Text = x + "…")));
            if (!ok) { status.Text = message; return; }
            // If the notice returns anything other than OK, text stays empty and the page is not
            // rebuilt.
            if (MessageBox.Show(this, "Safely eject the USB stick when Windows says it is done, then move the stick between PCs.", "BridaZo", MessageBoxButton.OK, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            status.Text = "";
            text = $"Rescue bundle ready in {path}: the Passport, BridaZo.exe, Verify-Passport.ps1 and Restore-Drivers.cmd. Normal computers always get Windows Update; Driver Passport is a Pro extra and does not make maker control panels appear.";
        });
        // A non-empty text is the only success signal that leaves the guarded body.
        if (text.Length > 0) RebuildPassport(text);
    }

    /// <summary>
    /// Clearing and rebuilding refreshes the "Passports on this PC" list so a new Passport appears
    /// in it. The old status line is thrown away, and the message is added below the saved list.
    /// </summary>
    private void RebuildPassport(string text)
    {
        ToolBody.Children.Clear();
        BuildPassport();
        ToolBody.Children.Add(T(text, 12, false, "CyanBrush", new Thickness(0, 10, 0, 0)));
    }

    /// <summary>
    /// The Pro check comes before the admin and busy checks, so non-Pro users get an explanation
    /// and are sent to the Pro page without any elevation prompt. A folder is accepted only if it
    /// contains passport.json, and the user must confirm before anything runs.
    /// </summary>
    private async void PassportRestore(TextBlock status)
    {
        if (!_license.Load().IsPro)
        {
            status.Text = "Restoring from a Passport is part of BridaZo Pro. (The Rescue Bundle's Restore-Drivers.cmd restores for free.)";
            GoTo("Pro");
            return;
        }
        if (!EnsureAdmin() || _toolBusy) return;
        var folder = PickFolder("Choose the Passport folder (it contains passport.json)");
        if (folder == null) return;
        if (!File.Exists(Path.Combine(folder, "passport.json"))) { status.Text = "That folder has no passport.json."; return; }
        if (MsgBox.Show(this, "Restore drivers from this Passport?\n\nA restore point is created first. Network and storage drivers go first; Windows skips what it does not need.", "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await RunGuarded(status, async () =>
        {
            // No driver is installed unless a restore point exists first.
            var (rp, rpMessage) = await System.Threading.Tasks.Task.Run(() => RestorePoint.Ensure("Before BridaZo passport restore"));
            // If no restore point can be ensured, Passport.Restore is never called, and the reason
            // from Ensure is shown.
            if (!rp) { status.Text = "No restore point is available, so nothing was installed. " + rpMessage; return; }
            var r = await System.Threading.Tasks.Task.Run(() => Passport.Restore(folder, x => Dispatcher.Invoke(() => status.Text = x + "…")));
            if (!r.Ok) { status.Text = r.Message; return; }
            status.Text = "";
            var t = $"Restore finished. {r.Message} A restore point was made first.\n\nIf a device misbehaves afterwards, the Data And Backup page can put the PC back to that restore point.";
            // Unlike Create and Rescue, this rebuild runs inside the guarded body, so _toolBusy is
            // still set while the new page is built.
            RebuildPassport(t);
        });
    }

    // ---- Timeline ---------------------------------------------------------

    private async void BuildTimeline()
    {
        // The page reads up to 30 days of entries off the UI thread. A placeholder is shown until
        // they arrive, and on failure the list is replaced by the exception message.
        Header("Timeline", "What changed on this PC in the last 30 days — driver installs, device problems, graphics resets, Windows updates and what BridaZo did. It shows order in time, not cause.");
        var list = new StackPanel(); ToolBody.Children.Add(list);
        list.Children.Add(T("Reading Windows logs…", 13, false, "SoftBrush"));
        try
        {
            var entries = await System.Threading.Tasks.Task.Run(() => Timeline.Build(30, 400));
            // When App.ShotMode is set, entries whose text matches any of these terms, ignoring
            // case, are dropped. This happens before anything else, so they count neither toward
            // the pairs nor toward the short-history note.
            if (App.ShotMode) entries = entries.Where(x => !System.Text.RegularExpressions.Regex.IsMatch(x.Text, "1AF4|QEMU|VirtIO|KVM|Red Hat", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
            list.Children.Clear();
            if (entries.Count == 0)
            {
                list.Children.Add(T("Nothing recorded in the last 30 days (or Windows logs are not readable without administrator rights).", 13, false, "SoftBrush"));
                return;
            }
            // "What followed what" — diagnosis, phrased as an order and nothing more.
            var followed = Timeline.Followed(entries);
            // Only the first five pairs from Followed are shown, and each lists the later event
            // before the earlier one.
            if (followed.Count > 0)
            {
                var f = new StackPanel();
                f.Children.Add(T("Worth a look", 15, true, "CyanBrush"));
                foreach (var (earlier, later) in followed.Take(5))
                    f.Children.Add(T($"{later.Time:MM-dd HH:mm} — {later.Kind}: {later.Text}\n   within an hour after: {earlier.Time:MM-dd HH:mm} {earlier.Text}", 12, false, "TextBrush", new Thickness(0, 6, 0, 0)));
                f.Children.Add(T("Following is not causing. If something started misbehaving after an update, the Backups page can put the previous driver back.", 11, false, "SoftBrush", new Thickness(0, 8, 0, 0)));
                list.Children.Add(new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14), Child = f });
            }
            // The short-history note appears when fewer than six entries are left after filtering.
            if (entries.Count < 6)
                list.Children.Add(T("Only a few events were recorded in the last 30 days — Windows keeps limited history. BridaZo adds its own actions here as you use it.", 12, false, "SoftBrush", new Thickness(0, 0, 0, 10)));
            string lastDay = "";
            // At most 200 entries are drawn. A day heading is added whenever an entry's formatted
            // day differs from the previous one, so entries must arrive grouped by day or a
            // heading can repeat.
            foreach (var e in entries.Take(200))
            {
                // Day and month names come from the current culture.
                var day = e.Time.ToString("dddd, d MMMM yyyy");
                if (day != lastDay) { lastDay = day; list.Children.Add(T(day, 13, true, "CyanBrush", new Thickness(0, 14, 0, 4))); }
                var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // The time and kind columns have fixed widths of 52 and 120 and are docked left.
                // The text, added last, fills the rest of the line.
                var time = T(e.Time.ToString("HH:mm"), 12, false, "SoftBrush"); time.Width = 52; DockPanel.SetDock(time, Dock.Left);
                var kind = T(e.Kind, 12, true, e.Warning ? "TextBrush" : "SoftBrush"); kind.Width = 120;
                // For warnings, a fixed RGB colour replaces the TextBrush chosen on the line
                // above.
                if (e.Warning) kind.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                DockPanel.SetDock(kind, Dock.Left);
                line.Children.Add(time); line.Children.Add(kind);
                line.Children.Add(T(e.Text, 12));
                list.Children.Add(line);
            }
        }
        catch (Exception ex) { App.Log("timeline failed: " + ex); list.Children.Clear(); list.Children.Add(T("Could not read the Windows logs: " + ex.Message, 13, false, "SoftBrush")); }
    }
}
