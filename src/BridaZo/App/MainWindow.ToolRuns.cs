/*
 * Runs the window's tool actions and shows their results in the panels the caller passes in. Each
 * async runner works the same way: it sets a status line, does the slow work on the thread pool
 * with Task.Run, and then builds result controls back on the UI thread after the await. Several
 * runners also write an entry to HistoryLog and add save buttons that serialize the finished
 * report. The weekly-check handlers refresh the shown on/off state after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    private async Task RunRollbackInspector(TextBlock status, StackPanel result)
    {
        status.Text = "Looking…";
        // Reading runs off the UI thread, so the window stays responsive. The lines after the
        // await use `rep` on the UI thread.
        RollbackReport rep = await Task.Run(RollbackInspector.Read);
        status.Text = "Done.";
        result.Children.Add(Pair("Windows driver rollback", "Cannot determine"));
        result.Children.Add(T(rep.WindowsRollbackNote, 11, false, "SoftBrush", new Thickness(0, 0, 0, 8)));
        // The passport at index 0 is the one reported as newest. A count of zero takes the other
        // branch, so `[0]` is never read on an empty list.
        result.Children.Add(Pair("BridaZo Passport", rep.PassportsFound.Count > 0 ? $"Saved copy available: {rep.PassportsFound.Count} Passport(s) on this PC, newest {rep.PassportsFound[0]}." : "None: create one so a known-good set exists."));
        // This has three outcomes. A non-empty restore point name shows "Available". An empty name
        // with SystemRestoreKnown true means nothing was found. An empty name with
        // SystemRestoreKnown false means the state could not be read.
        result.Children.Add(Pair("System restore point", rep.NewestRestorePoint.Length > 0 ? "Available: newest " + rep.NewestRestorePoint : rep.SystemRestoreKnown ? "None detected. System Protection may be off." : "Could not be read."));
        if (rep.ProtectedUpdate.Length > 0)
        {
            result.Children.Add(T(rep.ProtectedUpdate, 12, false, "SoftBrush", new Thickness(0, 0, 0, 8)));
        }
        // Devices whose PassportState is "None" have no passport entry to show. At most 60 of the
        // remaining rows are listed. Any state other than "SameAsNow" is shown as "(different)".
        foreach (RollbackRow item in rep.Rows.Where(x => x.PassportState != "None").Take(60))
        {
            result.Children.Add(T($"{item.Device}: now {item.CurrentVersion}; Passport {item.PassportWhen} has {item.PassportVersion}" + (item.PassportState == "SameAsNow" ? " (same)" : " (different)"), 12, false, "TextBrush", new Thickness(0, 2, 0, 0)));
        }
        WrapPanel row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The JSON is built inside the lambda, so Export.Json runs only when the button is
        // clicked.
        row.Children.Add(Btn("Save as JSON…", () => SaveText("Save the rollback report", "bridazo-rollback-inspector.json", "JSON (*.json)|*.json", Export.Json(rep), status)));
        result.Children.Add(row);
    }

    private async Task RunPassportDiff(string newFolder, string oldFolder, TextBlock status, StackPanel result)
    {
        status.Text = "Comparing…";
        (PassportDiff? diff, string err) = await Task.Run(() =>
        {
            (PassportManifest? newP, string newPath, string newErr) = PassportDiff.LoadAny(newFolder);
            if (newP == null) return ((PassportDiff?)null, newErr);
            (PassportManifest? oldP, string oldPath, string oldErr) = PassportDiff.LoadAny(oldFolder);
            if (oldP == null) return ((PassportDiff?)null, oldErr);
            return (PassportDiff.Compare(oldP, newP, oldPath, newPath), "");
        });
        // A null diff means loading failed. Only the error text is shown, and no history entry is
        // written.
        if (diff == null) { status.Text = err; return; }
        status.Text = diff.Summary();
        HistoryLog.Add("Passport compared", diff.Summary());
        string[] order = { "ProblemAppeared", "Ambiguous", "VersionChanged", "ProviderChanged", "PackageChanged", "Added", "Removed", "ProblemCleared", "PcChanged" };
        var label = new Dictionary<string, string>
        {
            ["ProblemAppeared"] = "New problem", ["VersionChanged"] = "Version changed", ["ProviderChanged"] = "Provider changed",
            ["PackageChanged"] = "Driver package changed", ["Added"] = "Added", ["Removed"] = "Removed", ["ProblemCleared"] = "Problem gone",
            ["PcChanged"] = "PC changed", ["Ambiguous"] = "Cannot pair reliably"
        };
        // Rows are sorted by each kind's position in `order`, then by device name. A kind missing
        // from `order` gets an index of -1 and sorts before all listed kinds.
        foreach (DiffItem it in diff.Items.OrderBy(x => Array.IndexOf(order, x.Kind)).ThenBy(x => x.Device))
        {
            StackPanel card = new StackPanel();
            card.Children.Add(T(it.Device + (it.Class.Length > 0 ? "  ·  " + it.Class : ""), 14, true));
            // A kind with no entry in `label` is shown by its raw name. Red marks a new problem,
            // green marks a cleared one, and amber marks every other kind.
            card.Children.Add(Colored(label.GetValueOrDefault(it.Kind, it.Kind), it.Kind == "ProblemAppeared" ? "#FFDC2626" : it.Kind == "ProblemCleared" ? "#FF059669" : "#FFB45309", 12, true, new Thickness(0, 3, 0, 0)));
            card.Children.Add(T(it.Detail, 12, false, "SoftBrush", new Thickness(0, 3, 0, 0)));
            result.Children.Add(Card(card, 8));
        }
        WrapPanel row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(Btn("Save as JSON…", () => SaveText("Save the comparison", "bridazo-passport-diff.json", "JSON (*.json)|*.json", Export.Json(diff), status)));
        row.Children.Add(Btn("Save as CSV…", () => SaveText("Save the comparison", "bridazo-passport-diff.csv", "CSV (*.csv)|*.csv", Export.DiffCsv(diff), status)));
        result.Children.Add(row);
    }

    private async Task RunUpdatePolicy(UpdatePolicyReport report, TextBlock status, StackPanel result)
    {
        status.Text = "Asking the update source… this can take a minute.";
        // Search fills in `report` itself, so the lines below read the results from that same
        // object.
        await Task.Run(() => UpdatePolicy.Search(report, 120));
        status.Text = report.CheckState == "Ok" ? "Done." : report.CheckDetail;
        // The history entry records CheckDetail whether or not the check succeeded.
        HistoryLog.Add("Update source checked", report.CheckDetail);
        result.Children.Add(T("Queried: " + report.Queried, 12, false, "SoftBrush"));
        // When the check did not succeed, only the detail is shown and no update list follows.
        if (report.CheckState != "Ok")
        {
            result.Children.Add(Colored(report.CheckDetail, "#FFB45309", 13, true, new Thickness(0, 6, 0, 0)));
            return;
        }
        // An empty list is worded as what the source returned. It is not presented as proof that
        // the drivers are current.
        if (report.Updates.Count == 0)
        {
            result.Children.Add(T("No applicable driver updates were returned by the configured update source.", 13, true, "TextBrush", new Thickness(0, 6, 0, 0)));
            result.Children.Add(T("This describes what that source returned. It is not a statement that your drivers are up to date.", 11, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
            return;
        }
        result.Children.Add(T($"{report.Updates.Count} driver update(s) were returned by the configured update source.", 13, true, "CyanBrush", new Thickness(0, 6, 0, 0)));
        if (report.FirmwareUpdateReported)
        {
            result.Children.Add(Colored("Windows Update reports an applicable firmware update.", "#FFB45309", 13, true, new Thickness(0, 4, 0, 0)));
        }
        foreach (WuDriverUpdate u in report.Updates)
        {
            result.Children.Add(T(u.Title + (u.Date.Length > 0 ? "  ·  " + u.Date : ""), 12, false, "TextBrush", new Thickness(0, 4, 0, 0)));
        }
    }

    private void TurnWeeklyCheckOn(TextBlock state, TextBlock status)
    {
        // Only the message from TurnOn is used. It goes to the status line and the history log,
        // and then the shown state is read again.
        string text = ScheduledScan.TurnOn().message;
        status.Text = text;
        HistoryLog.Add("Weekly check", text);
        RefreshWeeklyCheckState(state);
    }

    private void TurnWeeklyCheckOff(TextBlock state, TextBlock status)
    {
        string text = ScheduledScan.TurnOff().message;
        status.Text = text;
        HistoryLog.Add("Weekly check", text);
        RefreshWeeklyCheckState(state);
    }

    private async void RunWeeklyCheckNow(TextBlock last, TextBlock status)
    {
        // A click that arrives while another tool is busy is ignored and shows nothing. Because
        // the method is async void, the caller cannot await it.
        if (_toolBusy) return;
        await RunGuarded(status, async () =>
        {
            status.Text = "Checking this PC…";
            // `notify: false` is passed for this on-demand run. The first run only records a
            // baseline, so it reports no alerts. Later runs list one alert per line.
            ScheduledScan.LastCheck rep = await Task.Run(() => ScheduledScan.Run(notify: false));
            last.Text = rep.FirstRun ? "The starting point was recorded. From now on only new things are reported." :
                rep.Alerts.Count == 0 ? "Nothing new since the previous check." : string.Join("\n", rep.Alerts.Select(a => a.Text));
            status.Text = "Done.";
        });
    }

    private void RefreshWeeklyCheckState(TextBlock state)
    {
        // The continuation runs on a pool thread, so Dispatcher.Invoke moves the text change onto
        // the UI thread. Any state other than On or OnElsewhere is shown as off.
        Task.Run(ScheduledScan.State).ContinueWith(t => Dispatcher.Invoke(() => state.Text = t.Result == TaskState.On ? "The weekly check is on." : t.Result == TaskState.OnElsewhere ? "The weekly check is set up for a different BridaZo location. Repair it or turn it off." : "The weekly check is off."));
    }

    private async Task RunPassport(string folder, TextBlock status)
    {
        // Progress text from Create is marshalled to the UI thread with Dispatcher.Invoke, which
        // waits until the status line has been updated.
        await Task.Run(() => Passport.Create(folder, s => Dispatcher.Invoke(() => status.Text = s)));
    }
}
