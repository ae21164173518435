/*
 * Handles the main window's rollback-related buttons: saving a Passport into the rollback folder,
 * building a rescue bundle from it, restoring it, undoing a watched update, and updating a single
 * item. Each long job runs through Task.Run, and its progress text is sent back to the UI thread
 * with Dispatcher.Invoke. Each outcome is appended to HistoryLog as a success or failure entry. A
 * restore goes ahead only after RestorePoint.Ensure reports success.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using BridaZo.App.Engine;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    enum Mode { Idle, Scanning, Results, UpToDate, Updating, Done, Closed }

    /// <summary>The rollback file: the Passport the Security page saves before driver work and restores from.</summary>
    string RollbackFolder => System.IO.Path.Combine(Passport.DefaultRoot, "BridaZo-Rollback");

    /// <summary>
    /// Needs the rollback folder to exist already, and otherwise only shows a prompt. The final
    /// text adds the folder path only when creation succeeds.
    /// </summary>
    async Task CaptureRollbackAsync(object sender, RoutedEventArgs e)
    {
        if (!System.IO.Directory.Exists(RollbackFolder)) { MsgBox.Show(this, "Run a scan first.", Title); return; }
        var status = new TextBlock { Foreground = (Brush)FindResource("Green"), FontSize = 13,
            Margin = new Thickness(18, 0, 18, 14), Text = "Preparing your BridaZo bundle…" };
        RollbackResult.Child = status;
        // Passport.Create runs off the UI thread, so each progress callback goes back through
        // Dispatcher.Invoke to update the TextBlock, and the third tuple item is discarded.
        var (ok, message, _) = await Task.Run(() => Passport.Create(RollbackFolder, s => Dispatcher.Invoke(() => status.Text = s)));
        var text = ok ? message + "\n" + RollbackFolder : message;
        status.Text = text;
        HistoryLog.Add(ok ? "Passport created" : "Passport failed", message + " " + RollbackFolder);
        MsgBox.Show(this, text, "BridaZo");
    }

    async void Rescue_Click(object sender, RoutedEventArgs e)
    {
        var status = new TextBlock
        {
            Foreground = (Brush)FindResource("Green"),
            FontSize = 13,
            Margin = new Thickness(18, 0, 18, 14),
            Text = "Preparing your offline rescue bundle…",
        };
        var (ok, message, path) = await Task.Run(() =>
            RescueBundle.Create(RollbackFolder, s => Dispatcher.Invoke(() => status.Text = s)));
        // The returned path is logged and shown whether or not creation succeeded.
        HistoryLog.Add(ok ? "Rescue bundle created" : "Rescue bundle failed", message + " " + path);
        var text = message + "\n" + path;
        MsgBox.Show(this, text, "BridaZo");
    }

    async Task ApplyRollbackAsync(object sender, RoutedEventArgs e)
    {
        if (!System.IO.Directory.Exists(RollbackFolder)) { MsgBox.Show(this, "Save a rollback file first.", Title); return; }
        var status = new TextBlock { Foreground = (Brush)FindResource("Amber"), FontSize = 13,
            Margin = new Thickness(18, 0, 18, 14), Text = "Creating a restore point…" };
        RollbackResult.Child = status;
        status.Text = "Creating a restore point…";
        // If Ensure returns false, the method stops here before any Passport.Restore. It leaves
        // the reason in the status text and writes nothing to history.
        var (rp, rpMsg) = await Task.Run(() => RestorePoint.Ensure("Before BridaZo passport restore"));
        if (!rp)
        {
            status.Text = "No restore point is available, so nothing was installed. " + rpMsg;
            return;
        }
        var (ok, text) = await Task.Run(() => Passport.Restore(RollbackFolder,
            s => Dispatcher.Invoke(() => status.Text = s)));
        status.Text = text;
        HistoryLog.Add(ok ? "Passport restored" : "Passport restore failed", text);
    }

    // ----- Watchdog -----
    private async Task RollBackWatchedUpdateAsync(object? sender, RoutedEventArgs e)
    {
        // With no saved watchdog record there is nothing to undo, and the method returns without
        // any message.
        var rec = Watchdog.Load();
        if (rec == null) return;
        var (ok, msg) = await Task.Run(() => Watchdog.Rollback(rec));
        HistoryLog.Add(ok ? "Rollback" : "Rollback failed", msg);
        Status.Text = msg;
        MsgBox.Show(this, msg, "BridaZo");
        // After a failed rollback, the record and the banner are both kept.
        if (ok) { Watchdog.Clear(); WatchBanner.Visibility = Visibility.Collapsed; }
    }

    // ----- Updates -----
    private async void UpdateOne_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds an UpdateItem starts an update. That item is wrapped in a
        // one-element list and passed with false.
        if ((sender as Button)?.Tag is not UpdateItem item) return;
        await UpdateAsync(new List<UpdateItem> { item }, false);
    }
}
