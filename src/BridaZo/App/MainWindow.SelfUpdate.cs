/*
 * Downloads a newer setup executable to a temporary file, checks its Authenticode signature
 * against the expected publisher, then runs it silently and shuts this app down. If the app is not
 * installed, no setup URL is known, or an update is already under way, it opens the download page
 * instead. An unsigned download is deleted and the page is opened too. The same partial class
 * holds the static chip prompts, plan prices and tool tags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Management;
using Microsoft.Win32;
using RainCleaner.Core.Drivers;
using BridaZo.App.Ai;
using BridaZo.App.Engine;
using BridaZo.App.Oem;
using BridaZo.App.Tools;
using MessageBox = System.Windows.MessageBox;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    private static readonly string[] DefaultChips =
    {
        "Do I need to update anything?",
        "Which driver should I look at first?",
        "Why is my PC slow or unstable?",
        "Is it safe to update my graphics driver?"
    };

    private static readonly (string Plan, double Price)[] Plans =
    {
        ("monthly", 4.99),
        ("yearly", 29.99),
        ("lifetime", 49.99)
    };

    private static readonly string[] ToolTags = { "Cleanup", "Passport", "Security", "Connectivity", "Policy", "Timeline", "Ghosts" };

    public sealed record ToolTile(string Tag, string Title, string Text);

    // ------------------------------------------------------------- update

    private async void OnGetUpdate(object sender, RoutedEventArgs e)
    {
        // No signed installer to run (running from source) → open the download page instead.
        if (!IsInstalled || _setupUrl == null || _mode == Mode.Updating)
        { Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true }); return; }

        // Disabling the button stops a second click from starting a parallel download. It is
        // re-enabled only in the catch block, since success ends the app.
        UpdateAppButton.IsEnabled = false; UpdateAppButton.Content = "Downloading…";
        try
        {
            // The first eight hex characters of a GUID keep the temporary name unique, for example
            // BridaZo-Setup-3f2a9c1b.exe.
            var file = Path.Combine(Path.GetTempPath(), "BridaZo-Setup-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
            // The using scope closes both streams before the signature check, so the check and the
            // launch see a complete file that is no longer held open.
            using (var http = Net.Client(TimeSpan.FromMinutes(10)))
            {
                await using var src = await http.GetStreamAsync(_setupUrl);
                await using var dst = File.Create(file);
                await src.CopyToAsync(dst);
            }

            // Only ever accept a setup signed by us — never execute an unverified download.
            if (!Authenticode.IsValidFrom(file, "NorvaRo"))
            {
                // A failed delete is ignored so the fallback to the download page still runs.
                try { File.Delete(file); } catch { }
                Status.Text = "The downloaded setup is not signed by NorvaRo LTD, so it was deleted. Opening the download page instead.";
                Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
                return;
            }

            HistoryLog.Add("Self-update", "Running " + Path.GetFileName(_setupUrl));
            // Silent install over this one (re-launches the app).
            Process.Start(new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1") { UseShellExecute = true });
            // Shutting down releases this process so the installer can replace its files.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // This also catches failures from the signature check and from starting the installer,
            // not only download errors.
            Status.Text = "The update could not be downloaded: " + ex.Message;
            UpdateAppButton.IsEnabled = true; UpdateAppButton.Content = "Get the new version";
        }
    }
}
