/*
 * Runs the actions Rain AI suggests, shows the live boot-trust checks and runs the kernel-driver
 * audit, all on the main window. Slow work (the restore point and the audit) runs on a worker
 * thread through Task.Run, and each UI change is marshalled back with Dispatcher.Invoke. The audit
 * stores its report in the shared _audit field and adds a HistoryLog entry. It then builds one
 * card per flagged driver, plus buttons to export that same report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;
using BridaZo.App.Ai;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    #region AI and tools

    /// <summary>Carries out an action Rain AI suggested: a restore point, or a search for the device maker's driver page.</summary>
    private async void Ai_RunAction(AiAction action, Button btn)
    {
        // The button stays disabled once a restore point has been attempted, and its caption then
        // shows the outcome. It is re-enabled only on cancel or after a search.
        btn.IsEnabled = false;
        if (action.Kind == "restore_point")
        {
            if (MsgBox.Show(this, "Create a Windows restore point now?", "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                btn.IsEnabled = true;
                return;
            }
            // Ensure runs off the UI thread. Only the tuple's first item, the success flag, is
            // used.
            bool ok = (await Task.Run(() => RestorePoint.Ensure("BridaZo (suggested by Rain AI)"))).Item1;
            HistoryLog.Add("Restore point", ok ? "Created after a Rain AI suggestion" : "Could not be created");
            btn.Content = ok ? "Restore point created ✓" : "Windows did not allow it (try again in a few minutes)";
            return;
        }

        // _aiFocus wins over the grid selection. If both are null, or the row's Vendor is null,
        // action.Device becomes the search term.
        var focus = _aiFocus ?? DeviceGrid.SelectedItem as DeviceRow;
        string vendor = focus?.Vendor ?? action.Device;
        // EscapeDataString keeps spaces and ampersands in a vendor name from breaking the query.
        // UseShellExecute lets the URL open in the default browser.
        Process.Start(new ProcessStartInfo("https://www.bing.com/search?q=" + Uri.EscapeDataString(vendor + " driver support download")) { UseShellExecute = true });
        btn.IsEnabled = true;
    }
    #endregion

    #region Security

    /// <summary>Shows the live boot-trust checks (Secure Boot, TPM, VBS, Memory Integrity, blocklist) once Windows has answered.</summary>
    private void ShowSystemSecurity(StackPanel holder, Task<SystemSecurity> t)
    {
        // The task may finish on a worker thread, so the panel is touched only through the
        // dispatcher. Clearing it first makes a repeat call replace the rows instead of appending
        // to them.
        Dispatcher.Invoke(() =>
        {
            holder.Children.Clear();
            // This is checked before t.Result is read, because Result rethrows a faulted task's
            // exception.
            if (t.IsFaulted)
            {
                holder.Children.Add(T("Windows did not answer.", 12, false, "SoftBrush"));
                return;
            }
            var s = t.Result;
            Row("Secure Boot", TriText(s.SecureBoot, "On", "Off"), s.SecureBootNote, s.SecureBoot == Tri.Yes);
            // With Tpm Yes and TpmVersion "2.0" this shows "Present (2.0)". With an empty version
            // it shows just "Present".
            Row("TPM", s.Tpm == Tri.Yes ? "Present" + (s.TpmVersion.Length > 0 ? " (" + s.TpmVersion + ")" : "") : s.Tpm == Tri.No ? "Not enabled" : "Cannot be determined",
                s.Tpm == Tri.Unknown ? "Reading the TPM may need administrator rights." : null, s.Tpm == Tri.Yes);
            Row("Virtualization-based security", TriText(s.Vbs, "Running", "Not running"), null, s.Vbs == Tri.Yes);
            Row("Memory Integrity (HVCI)", TriText(s.MemoryIntegrity, "On", "Off"),
                s.MemoryIntegrity == Tri.No ? "Memory Integrity stops unsigned or tampered kernel code. Some older drivers prevent turning it on." : null, s.MemoryIntegrity == Tri.Yes);
            // An empty BlocklistNote becomes null so Row adds no note line.
            Row("Blocklist setting (registry)", s.BlocklistPreference == Tri.Yes ? "Enabled" : s.BlocklistPreference == Tri.No ? "Disabled" : "Not explicitly configured",
                s.BlocklistNote.Length > 0 ? s.BlocklistNote : null, s.BlocklistPreference == Tri.Yes);
            // good is fixed at false, so enforcement is never highlighted, because only a registry
            // setting is read, not the effective policy.
            Row("Blocklist enforcement", s.BlocklistEnforcement, "Windows 11 22H2 and later enforce Microsoft's list by default, and whenever Memory Integrity, Smart App Control or S mode is on. BridaZo does not read the effective policy, so a missing setting does not mean Off.", false);
        });

        // Captures holder and appends one two-column row per call: a fixed 340-unit label column
        // and a value column that fills the rest. good picks CyanBrush over TextBrush for the
        // value.
        void Row(string label, string value, string? note = null, bool good = false)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
            left.Children.Add(T(label, 13, true, "TextBrush"));
            Grid.SetColumn(left, 0);
            row.Children.Add(left);
            var right = new StackPanel();
            Grid.SetColumn(right, 1);
            right.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, Foreground = good ? (MediaBrush)FindResource("CyanBrush") : (MediaBrush)FindResource("TextBrush") });
            // The note line is added only when the note is neither null nor empty.
            if (!string.IsNullOrEmpty(note)) right.Children.Add(T(note, 11, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
            row.Children.Add(right);
            holder.Children.Add(row);
        }
    }

    /// <summary>Checks every kernel driver against the bundled vulnerable and malicious lists and lists what it flagged.</summary>
    private async void RunAudit(TextBlock status, StackPanel results, bool loadedOnly)
    {
        // Returns at once while another tool is busy. Old cards are cleared before the guarded run
        // starts.
        if (_toolBusy) return;
        results.Children.Clear();
        await RunGuarded(status, async () =>
        {
            status.Text = "Checking kernel drivers… this takes a short while.";
            // The progress callback fires on the worker thread, so each status string is
            // marshalled back through Dispatcher.Invoke.
            SecurityReport rep = await Task.Run(() => SecurityAudit.Run(s => Dispatcher.Invoke(() => status.Text = s), loadedOnly));
            // The report is stored even when it lists no drivers.
            _audit = rep;
            if (rep.Drivers.Count == 0)
            {
                status.Text = "Windows did not list any kernel drivers, so nothing could be checked.";
                return;
            }

            // Verdicts are compared as exact strings. A driver with any other verdict counts
            // toward the total but toward none of these three.
            int vulnerable = rep.Drivers.Count(x => x.Verdict == "KnownVulnerable");
            int malicious = rep.Drivers.Count(x => x.Verdict == "KnownMalicious");
            int unsignedCount = rep.Drivers.Count(x => x.Verdict == "Unsigned");
            status.Text = $"Checked {rep.Drivers.Count} kernel driver files: {vulnerable} known vulnerable, {malicious} known malicious, {unsignedCount} unsigned.";
            if (rep.Skipped > 0)
                results.Children.Add(T($"{rep.Skipped} driver file(s) could not be read.", 12, false, "SoftBrush", new Thickness(0, 0, 0, 8)));
            HistoryLog.Add("Security audit", status.Text);

            // Listed drivers (key 0) come before unsigned ones (key 1), then by name. A
            // KnownVulnerable "z.sys" therefore precedes an Unsigned "a.sys".
            var flagged = rep.Drivers
                .Where(x => x.Verdict is "KnownVulnerable" or "KnownMalicious" or "Unsigned")
                .OrderBy(x => x.Verdict == "Unsigned" ? 1 : 0)
                .ThenBy(x => x.Name)
                .ToList();
            if (flagged.Count == 0)
                results.Children.Add(Card(T("No installed kernel driver matches the bundled lists, and every file has a valid signature.", 14, true, "CyanBrush"), 14));

            foreach (var d in flagged)
            {
                var box = new StackPanel();
                // listed chooses red over amber and decides whether the removal advice is shown.
                bool listed = d.Verdict != "Unsigned";
                box.Children.Add(T(d.Name, 16, true, "TextBrush"));
                box.Children.Add(Colored(d.Verdict == "KnownVulnerable" ? "Known vulnerable driver" : d.Verdict == "KnownMalicious" ? "Known malicious driver" : "No valid signature",
                    listed ? "#FFDC2626" : "#FFB45309", 13, true, new Thickness(0, 4, 0, 0)));
                box.Children.Add(T(d.Detail, 12, false, "SoftBrush", new Thickness(0, 4, 0, 0)));
                box.Children.Add(T(d.Path, 11, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
                // An empty version or company shows as a dash. Only the exact state "Running"
                // reads as loaded.
                box.Children.Add(T($"Version {(d.Version.Length > 0 ? d.Version : "—")} · {(d.Company.Length > 0 ? d.Company : "—")} · {(d.State == "Running" ? "Loaded now" : "Not loaded")}", 11, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
                box.Children.Add(T("SHA-256 " + d.Sha256, 11, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
                if (listed)
                    box.Children.Add(T("What to do: find the program or device that installed this file (the path above helps), update it from its maker's official site, or uninstall that program. BridaZo does not delete or disable kernel drivers — removing the wrong one can stop Windows from starting.", 12, false, "TextBrush", new Thickness(0, 8, 0, 0)));
                results.Children.Add(Card(box, 10));
            }

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Both lambdas capture this run's rep and build the export text only when clicked, so
            // a button saves its own audit even after a newer one replaces _audit.
            actions.Children.Add(Btn("Save as JSON…", () => SaveText("Save the security audit", "bridazo-security-audit.json", "JSON (*.json)|*.json", Export.Json(rep, true), status), false));
            actions.Children.Add(Btn("Save as CSV…", () => SaveText("Save the driver list", "bridazo-security-audit.csv", "CSV (*.csv)|*.csv", Export.SecurityCsv(rep), status), false));
            results.Children.Add(actions);
        });
    }
    #endregion
}
