/*
 * Builds several tool pages and cards of the main window in code: comparing Passports, update
 * policy with safeguard holds and firmware, the weekly check, a shared progress block and
 * old-driver cleanup. Each builder creates WPF panels through the T, Btn and Card helpers and
 * either adds them to ToolBody or returns a Border for the caller to place. Slow reads run through
 * Task.Run, and each await resumes on the UI thread, where the result replaces placeholder text in
 * a panel created beforehand. Button handlers return early while _toolBusy is set and otherwise
 * run their work through RunGuarded with a shared status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow
{
    // What changed? - compare two Passports, or a Passport with this PC
    private Border BuildCompareCard(TextBlock status)
    {
        var col = new StackPanel();
        col.Children.Add(T("What changed?", 16, bold: true));
        col.Children.Add(T("Compare two Passports, or a Passport with this PC right now: which drivers were added, removed or changed version, and which device problems appeared or went away. Works offline.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 10)));
        // Both buttons share this result panel, so a new comparison of either kind replaces what
        // the other one showed.
        var result = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var row = new WrapPanel();
        row.Children.Add(Btn("Compare a Passport with this PC…", () => CompareFlow(status, result, true), true));
        row.Children.Add(Btn("Compare two Passports…", () => CompareFlow(status, result, false)));
        col.Children.Add(row);
        col.Children.Add(result);
        return Card(col);
    }

    /// <summary>
    /// async void lets a button click start it directly. It asks for one or two folders and then
    /// hands the pair to RunPassportDiff.
    /// </summary>
    private async void CompareFlow(TextBlock status, StackPanel result, bool withLive)
    {
        // Returns before any folder picker opens, so a click during another tool run does nothing
        // visible.
        if (_toolBusy) return;
        var first = PickFolder(Loc.T(withLive ? "Choose the Passport folder to compare with this PC" : "Choose the FIRST (older) Passport folder"));
        if (first == null) return;
        // "live" stands in for the second folder when comparing with this PC, so withLive == true
        // skips the second picker and passes "live" on.
        string? second = "live";
        if (!withLive)
        {
            second = PickFolder(Loc.T("Choose the SECOND (newer) Passport folder"));
            // Cancelling either picker returns before the old results are cleared, so the previous
            // comparison stays on screen.
            if (second == null) return;
        }
        // Old results are cleared before the guarded run, which adds the new ones.
        result.Children.Clear();
        await RunGuarded(status, async () =>
        {
            // The older Passport is "first"; the newer side is the second folder or this PC now.
            await RunPassportDiff(second, first, status, result);
        });
    }

    private void RunAuditForShot()
    {
        // Relies on the page layout: the status line is the first direct TextBlock child of
        // ToolBody with empty text, and the result area is the last direct StackPanel child. If
        // either is missing, no audit runs.
        var status = ToolBody.Children.OfType<TextBlock>().FirstOrDefault(t => t.Text.Length == 0);
        var result = ToolBody.Children.OfType<StackPanel>().LastOrDefault();
        if (status != null && result != null) RunAudit(status, result, false);
    }

    // Update policy / BIOS / driver store cleanup
    private async void BuildPolicy()
    {
        // The reads run one after another: safeguard, then update policy, then firmware. The
        // update policy card stays on its placeholder until the safeguard read has finished.
        Header("Policy & firmware", "Why Windows Update shows the driver updates it shows, whether Windows holds back the next feature update, and what this PC reports about its BIOS / UEFI. Read-only: BridaZo never changes the update source, Group Policy, MDM settings or firmware.");
        // Created here but added to ToolBody only after the firmware card, so it sits at the
        // bottom of the page. The Save buttons of all three cards report into it.
        var status = T("", 12, false, "SoftBrush", new Thickness(0, 8, 0, 0));

        // Windows Update policy
        var upd = new StackPanel();
        ToolBody.Children.Add(Card(upd));
        upd.Children.Add(T("Windows Update and drivers", 16, bold: true));
        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        upd.Children.Add(body);
        body.Children.Add(T("Reading the update settings…", 12, false, "SoftBrush"));

        // Feature update safeguard holds: local compatibility data lets a new feature
        // update be blocked for a known reason. Read-only, contacts no server.
        var sg = new StackPanel();
        ToolBody.Children.Add(Card(sg));
        sg.Children.Add(T("Windows feature update", 16, bold: true));
        var sgBody = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        sg.Children.Add(sgBody);
        try
        {
            var rep = await Task.Run(Safeguard.Read);
            // Only "Active" and "NoneReported" get their own sentence; any other value, including
            // an empty one, means the status could not be determined.
            var overall = rep.Overall == "Active"
                ? "Windows reports a feature-update safeguard hold for this PC. The target-version records below are local compatibility data and may become stale."
                : rep.Overall == "NoneReported"
                    ? "Windows does not currently report an active feature-update safeguard hold."
                    : "BridaZo could not determine the current safeguard-hold status from Windows' local compatibility data.";
            sgBody.Children.Add(Pair("Feature update safeguard", overall));
            foreach (var tgt in rep.Targets)
            {
                // The label is built from whichever parts are non-empty. An "Active" target with a
                // BlockId but an empty Reason reads "Hold recorded — safeguard ID …" with no
                // reason part. Unknown states fall through to "Status not recognised".
                sgBody.Children.Add(Pair(tgt.Target, tgt.State == "Active"
                    ? "Hold recorded" + (tgt.BlockId.Length > 0 ? " — safeguard ID " + tgt.BlockId : "") + (tgt.Reason.Length > 0 ? " — reason reported by Windows: " + tgt.Reason : "")
                    : tgt.State == "OlderRecord"
                        ? "Older record" + (tgt.BlockId.Length > 0 ? " — safeguard ID " + tgt.BlockId : "")
                        : tgt.State == "NoneReported" ? "No hold reported" : "Status not recognised"));
                // Only targets that carry a hold record get their explanatory note; "NoneReported"
                // and unknown states show the label alone.
                if (tgt.State is "Active" or "OlderRecord")
                    sgBody.Children.Add(T(tgt.Note, 11, false, "SoftBrush", new Thickness(0, 0, 0, 8)));
            }
            if (rep.Targets.Count == 0)
                sgBody.Children.Add(T("Windows has no feature-update compatibility record on this PC, so BridaZo cannot say whether a hold exists.", 12, false, "SoftBrush", new Thickness(0, 0, 0, 8)));
            sgBody.Children.Add(T(rep.Notice + " BridaZo never removes a hold and does not suggest bypassing one: holds protect PCs with a known problem.", 11, false, "SoftBrush", new Thickness(0, 4, 0, 8)));
            var sgLinks = new WrapPanel();
            sgLinks.Children.Add(Btn("Open Windows release health", () =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(rep.InfoUrl) { UseShellExecute = true }); }
                catch { /* opening a browser never matters */ }
            }));
            // The report is serialised inside the lambda, so the JSON is built when the button is
            // clicked, not when the card is built.
            sgLinks.Children.Add(Btn("Save as JSON…", () => SaveText("Save the safeguard report", "bridazo-safeguard-hold.json", "JSON (*.json)|*.json", Export.Json(rep, true), status)));
            sgBody.Children.Add(sgLinks);
        }
        catch (Exception e)
        {
            // A failure here fills only the safeguard card, and the page goes on to build the
            // firmware card and read the update policy.
            App.Log("safeguard failed: " + e);
            sgBody.Children.Add(T("Could not read the update record: " + e.Message, 12, false, "SoftBrush"));
        }

        // Firmware
        var fw = new StackPanel();
        ToolBody.Children.Add(Card(fw));
        fw.Children.Add(T("BIOS / UEFI firmware", 16, bold: true));
        var fwBody = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        fw.Children.Add(fwBody);
        fwBody.Children.Add(T("Reading the firmware…", 12, false, "SoftBrush"));
        ToolBody.Children.Add(status);

        try
        {
            var r = await Task.Run(UpdatePolicy.Read);
            // Clearing removes the "Reading the update settings…" placeholder before the real rows
            // are added.
            body.Children.Clear();
            body.Children.Add(Pair("Update source", r.Source + (r.SourceDetail.Length > 0 ? " — " + r.SourceDetail : "")));
            body.Children.Add(Pair("Drivers and Windows Update", r.DriversPolicy));
            body.Children.Add(Pair("Managed PC", r.Managed));
            // Each policy row is labelled "Name = Value  (Where)" and shows its Meaning
            // underneath.
            foreach (var p in r.Policies) body.Children.Add(Pair(p.Name + " = " + p.Value + "  (" + p.Where + ")", p.Meaning));
            var res = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // res holds the results of the driver-update search below the buttons. RunPolicySearch
            // clears it before each run.
            row.Children.Add(Btn("Ask the update source for driver updates", () => RunPolicySearch(r, status, res), true));
            row.Children.Add(Btn("Save as JSON…", () => SaveText("Save the update policy report", "bridazo-update-policy.json", "JSON (*.json)|*.json", Export.Json(r, true), status)));
            body.Children.Add(row);
            body.Children.Add(res);
        }
        catch (Exception e)
        {
            App.Log("policy failed: " + e);
            body.Children.Clear();
            body.Children.Add(T("Could not read the update settings: " + e.Message, 12, false, "SoftBrush"));
        }

        try
        {
            var f = await Task.Run(Firmware.Read);
            fwBody.Children.Clear();
            // Empty parts are left out. With all three empty the line reads "—"; with a
            // manufacturer and version but no date it reads "manufacturer version" without the
            // comma part.
            fwBody.Children.Add(Pair("Installed BIOS / UEFI", (f.Manufacturer.Length > 0 ? f.Manufacturer + " " : "") + (f.Version.Length > 0 ? f.Version : "—") + (f.Date.Length > 0 ? ", " + f.Date : "")));
            fwBody.Children.Add(Pair("Mode", f.Mode));
            fwBody.Children.Add(Pair("Secure Boot", TriText(f.SecureBoot, "On", "Off")));
            foreach (var r in f.Resources)
                fwBody.Children.Add(Pair("Firmware resources reported to Windows: " + r.Name, (r.Provider + " " + r.Version + (r.Date.Length > 0 ? ", " + r.Date : "")).Trim()));
            foreach (var kv in f.UpdateHistory)
                fwBody.Children.Add(Pair("Firmware update history: " + kv.Key, kv.Value));
            fwBody.Children.Add(T("BridaZo does not judge firmware by its age and never flashes or downloads a BIOS. Whether a newer version exists is answered only by an update source you trust: Windows Update above, or the maker's own page.", 11, false, "SoftBrush", new Thickness(0, 6, 0, 8)));
            var fwRow = new WrapPanel();
            // The support-page button appears only when a URL was found; otherwise the row holds
            // just the Save button.
            if (f.OemPageUrl.Length > 0)
                fwRow.Children.Add(Btn("Open the maker's official support page", () =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f.OemPageUrl) { UseShellExecute = true }); }
                    catch { }
                }));
            fwRow.Children.Add(Btn("Save as JSON…", () => SaveText("Save the firmware report", "bridazo-firmware.json", "JSON (*.json)|*.json", Export.Json(f, true), status)));
            fwBody.Children.Add(fwRow);
        }
        catch (Exception e)
        {
            App.Log("firmware failed: " + e);
            fwBody.Children.Clear();
            fwBody.Children.Add(T("Could not read the firmware details: " + e.Message, 12, false, "SoftBrush"));
        }
    }

    /// <summary>
    /// Bold label over a softer value line, with an 8-unit gap below each pair so consecutive pairs
    /// read as separate entries.
    /// </summary>
    private StackPanel Pair(string label, string value)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        sp.Children.Add(T(label, 13, bold: true));
        sp.Children.Add(T(value, 12, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
        return sp;
    }

    /// <summary>
    /// Follows the same busy check, clear and guarded-run sequence as CompareFlow, so repeated
    /// searches replace their earlier results.
    /// </summary>
    private async void RunPolicySearch(UpdatePolicyReport report, TextBlock status, StackPanel result)
    {
        if (_toolBusy) return;
        result.Children.Clear();
        await RunGuarded(status, async () =>
        {
            await RunUpdatePolicy(report, status, result);
        });
    }

    // Weekly unattended check (Scheduled Tasks). Off by default everywhere; the command is
    // scan-only and cannot install anything.
    private Border BuildScheduleCard(TextBlock status)
    {
        var col = new StackPanel();
        col.Children.Add(T("Weekly check", 16, bold: true));
        col.Children.Add(T("Off by default. When on, Windows runs a local check once a week while you are signed in and tells you only about something new: a device that stopped working, an exact vulnerable-driver match, or a driver whose signature check now fails. Nothing is installed or changed, and nothing leaves this PC. Turn it off here before deleting the program.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 8)));
        // Where notifications are unsupported, the card ends with this notice and offers no
        // buttons.
        if (!ScheduledScan.NotificationsSupported)
        {
            col.Children.Add(T("The weekly check with notifications is available on Windows 10 and later.", 12, bold: true));
            return Card(col);
        }
        var state = T("Checking…", 12, bold: true);
        col.Children.Add(state);
        // The last result is read when the card is built; running a check now writes the new one
        // into the same line.
        var last = ScheduledScan.ReadLast();
        var lastText = T(last == null ? "No check has run yet."
            : last.FirstRun ? "Last check " + last.When + ": the starting point was recorded."
            : last.Alerts.Count == 0 ? "Last check " + last.When + ": nothing new."
            : "Last check " + last.When + ": " + string.Join(" ", last.Alerts.Select(a => a.Text)),
            12, false, "SoftBrush", new Thickness(0, 4, 0, 8));
        col.Children.Add(lastText);
        // The local function lets the initial fill below and later updates share one call. It
        // first replaces the "Checking…" text.
        void Refresh() => RefreshWeeklyCheckState(state);
        var row = new WrapPanel();
        row.Children.Add(Btn("Turn on", () => TurnWeeklyCheckOn(state, status), primary: true));
        row.Children.Add(Btn("Turn off", () => TurnWeeklyCheckOff(state, status)));
        // RunWeeklyCheckNow receives lastText so it can rewrite the last-result line in place.
        row.Children.Add(Btn("Run a check now", () => RunWeeklyCheckNow(lastText, status)));
        col.Children.Add(row);
        Refresh();
        return Card(col);
    }

    // Common shell for long operations: bar + percent + label.
    private (StackPanel Box, ProgressBar Bar, TextBlock Step) ProgressBlock(string title)
    {
        var bar = new ProgressBar
        {
            Style = (Style)FindResource("FancyBar"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var percent = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Res("BlueBrush"),
            MinWidth = 48, TextAlignment = TextAlignment.Right,
            Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // The percent label is bound to the bar's Value and formatted with no decimals, so a Value
        // of 42.6 shows as "43%" without any code setting the text.
        percent.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("Value") { Source = bar, StringFormat = "{0:0}%" });
        var line = new DockPanel { Margin = new Thickness(0, 10, 0, 6) };
        // The percent is docked right and added before the bar, so the bar, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(percent, Dock.Right);
        line.Children.Add(percent);
        line.Children.Add(bar);
        var step = T("", 12, false, "SoftBrush");
        var box = new StackPanel();
        box.Children.Add(T(title, 15, bold: true));
        box.Children.Add(line);
        box.Children.Add(step);
        return (box, bar, step);
    }

    // Old driver cleanup
    private void BuildCleanup()
    {
        Header("Old driver cleanup", "Every driver update leaves the old version behind in the Windows driver store. BridaZo finds the versions a newer copy has replaced and that no device uses. Removing them frees space; Windows itself refuses anything still in use, and a restore point comes first.");
        var body = new StackPanel();
        ToolBody.Children.Add(body);
        // Not awaited: the page header appears at once while the search runs, and its progress and
        // results arrive in body later.
        FindOldAsync(body);
    }

    /// <summary>
    /// Clears body first, so a repeat call replaces both the earlier progress card and the earlier
    /// results.
    /// </summary>
    private async Task FindOldAsync(StackPanel body)
    {
        body.Children.Clear();
        var (box, bar, step) = ProgressBlock("Looking for old drivers…");
        body.Children.Add(Card(box));
        List<OldPackage> found;
        // Find runs on a worker thread and reports progress through Dispatcher.Invoke, because the
        // bar and step text belong to the UI thread. p is scaled by 100, so a fraction of 0.25
        // moves the bar to 25, and each step message is passed through Loc.T.
        try { found = await Task.Run(() => StoreCleanup.Find((p, s) => Dispatcher.Invoke(() => { Smooth(bar, p * 100.0, 350); step.Text = Loc.T(s); }))); }
        catch (Exception e)
        {
            // On failure the progress card is replaced by an error card and RenderOld is never
            // called.
            body.Children.Clear();
            body.Children.Add(Card(T("The driver store could not be read: " + e.Message, 13, false, "SoftBrush")));
            return;
        }
        // A 300 ms pause lets the bar's last animation show before RenderOld receives the list.
        await Task.Delay(300);
        RenderOld(body, found);
    }
}
