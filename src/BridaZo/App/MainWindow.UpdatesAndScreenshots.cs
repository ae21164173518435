using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BridaZo.App.Ai;
using BridaZo.App.Engine;
using BridaZo.App.Tools;
using RainCleaner.Core.Drivers;

namespace BridaZo.App;

public partial class MainWindow : Window
{
    private async Task UpdateAsync(List<UpdateItem> chosen, bool all)
    {
        // The Mode.Updating check makes a second click during a run return at once, because _mode
        // is set to Updating before the first await below.
        if (chosen.Count == 0 || _mode == Mode.Updating) return;
        // Free drivers one at a time (per-device Update buttons); updating whole groups is Pro.
        if (chosen.Count > 1 && !_license.Load().IsPro)
        {
            GoTo("Pro");
            Status.Text = "Updating several drivers at once is part of Pro. On Free, press “Update” next to one driver at a time.";
            ProStatus.Text = "Free version: press “Update” next to a driver to install it — one at a time, free forever. Pro updates them all with one click.";
            return;
        }

        // _mode is set before any await, which is what blocks re-entry. _restartNeeded is cleared
        // so a value from an earlier run is not kept if this run throws before ShowUpdateResult
        // sets it again.
        _mode = Mode.Updating;
        _restartNeeded = false;
        BackupPendingPill.Visibility = Visibility.Visible;
        MainButton.IsEnabled = false;
        MainButton.Content = "Updating…";
        SecondButton.Visibility = Visibility.Collapsed;
        HeroTitle.Text = chosen.Count == 1 ? "Updating 1 driver…" : $"Updating {chosen.Count} drivers…";
        HeroSub.Text = "Keep BridaZo open. The screen may flicker or the network may drop for a moment while a driver is replaced.";
        HeroBar.Visibility = Visibility.Visible;
        // The bar and the ring start from zero so that progress from an earlier run is not shown
        // while the new one begins.
        Smooth(HeroBar, 0, 0);
        SetRing(0.02, Res("BlueBrush"));
        RingText(null, "0%", "updating", Res("BlueBrush"));

        try
        {
            // Both callbacks go through Dispatcher.Invoke, so the text and progress controls are
            // touched only on the UI thread. p is a fraction from 0 to 1: for example, 0.37 eases
            // the bar to 37 over 350 ms, sets the ring to 0.37 and shows "37%".
            var s = await DriverUpdater.RunAsync(chosen,
                msg => Dispatcher.Invoke(() => { HeroSub.Text = msg; Status.Text = msg; }),
                p => Dispatcher.Invoke(() => { Smooth(HeroBar, p * 100, 350); SetRing(p, null); RingBig.Text = ((int)(p * 100)) + "%"; }));
            // On a normal return, the summary alone decides the mode, the ring, the texts and the
            // buttons.
            ShowUpdateResult(s);
        }
        catch (Exception ex)
        {
            // On an exception, items still marked busy go back to Ready so they can be picked
            // again. The scan result is then redrawn, with the error message in place of the
            // sub-heading.
            App.Log("update failed: " + ex);
            foreach (var i in chosen.Where(i => i.IsBusy)) i.State = ItemState.Ready;
            _mode = Mode.Results;
            ShowScanResult();
            HeroSub.Text = "Something went wrong: " + ex.Message;
        }
        finally
        {
            // This runs after success and failure alike. It re-enables the main button and hides
            // the bar and the backup pill. It also starts a reload of the restore-point stat
            // without awaiting it; that method catches its own errors.
            MainButton.IsEnabled = true;
            HeroBar.Visibility = Visibility.Collapsed;
            BackupPendingPill.Visibility = Visibility.Collapsed;
            _ = LoadRestoreStatAsync();
        }
    }

    /// <summary>
    /// Maps an updater summary onto the screen. A non-null Error means nothing was installed, so
    /// the scan result comes back with a warning ring and the error text. Otherwise the mode, ring,
    /// texts and buttons are chosen from the installed and failed counts and the restart and
    /// restore-point flags.
    /// </summary>
    private void ShowUpdateResult(DriverUpdater.Summary s)
    {
        if (s.Error != null)
        {
            _mode = Mode.Results;
            ShowScanResult();
            RingText("\uE7BA", null, "not started", Res("WarnBrush"));
            SetRing(1, Res("WarnBrush"));
            HeroTitle.Text = "Nothing was installed";
            HeroSub.Text = s.Error;
            Status.Text = s.Error;
            return;
        }

        _restartNeeded = s.RestartNeeded;
        // done counts the items in _items whose IsReady is true after the run, across the whole
        // list and not only the chosen items.
        var done = _items.Count(i => i.IsReady);
        // Case by case: no failures and nothing ready gives Done. Anything ready gives Results,
        // whatever the failure count. Failures with nothing ready gives Closed. For example, 3
        // installed, 1 failed and 0 ready gives Closed.
        _mode = s.Failed == 0 && done == 0 ? Mode.Done : (done > 0 ? Mode.Results : Mode.Closed) ;

        // ok depends on the failure count only. When there are failures, the ring shows installed
        // over attempted: 3 installed and 1 failed gives "3/4".
        var ok = s.Failed == 0;
        SetRing(1, ok ? Res("GoodBrush") : Res("WarnBrush"));
        RingText(ok ? "\uE73E" : null, ok ? null : $"{s.Installed}/{s.Installed + s.Failed}", ok ? "done" : "updated",
            ok ? Res("GoodBrush") : Res("WarnBrush"));
        // Installed alone picks the title. 0 gives the did-not-go-through text even when some
        // items failed, 1 gives the singular and more give the count.
        HeroTitle.Text = s.Installed == 0 ? "The update did not go through"
            : s.Installed == 1 ? "1 driver updated" : $"{s.Installed} drivers updated";
        // The sub-heading joins up to three parts in a fixed order: the failure note, the restart
        // note, and then which backup was made before installing.
        HeroSub.Text = (s.Failed > 0 ? "Some could not be installed — the reason is shown next to each one. " : "")
            + (s.RestartNeeded ? "Restart the PC to finish. " : "")
            + (s.RestorePoint ? "A restore point was made first, so you can go back from Backup & restore."
                              : "A copy of the old drivers was saved first.");

        // In Done mode, the main button becomes a restart or re-scan action. The second button
        // appears only when a restart is needed, so re-scanning stays reachable. In the other
        // modes, RefreshMainButton decides the main button and "Scan again" is always shown.
        if (_mode == Mode.Done)
        {
            MainButton.Content = s.RestartNeeded ? "Restart now" : "Scan again";
            SecondButton.Content = "Scan again";
            SecondButton.Visibility = s.RestartNeeded ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            RefreshMainButton();
            SecondButton.Content = "Scan again";
            SecondButton.Visibility = Visibility.Visible;
        }
        // The status line repeats the title and ends with either a restart note or a full stop.
        Status.Text = HeroTitle.Text + (s.RestartNeeded ? " — restart needed." : ".");
    }

    /// <summary>
    /// Reads the newest restore point through Task.Run so the UI thread is not held. Screenshot
    /// mode always shows "Today". No point shows "None yet". A point from today shows "Today, "
    /// plus the 24-hour time. Anything older shows day, short month name and year. Any exception
    /// shows a dash.
    /// </summary>
    private async Task LoadRestoreStatAsync()
    {
        try
        {
            var newest = await Task.Run(Tools.RestorePoint.Newest);
            StatRestore.Text = App.ShotMode ? "Today"
                : newest is null ? "None yet"
                : newest.Value.Date == DateTime.Today ? "Today, " + newest.Value.ToString("HH:mm")
                : newest.Value.ToString("d MMM yyyy");
        }
        catch { StatRestore.Text = "—"; }
    }

    /// <summary>
    /// Every keystroke re-runs the whole filter over _all.
    /// </summary>
    private void OnFilter(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // Trim makes a box holding only spaces count as no filter, so the full _all list is used.
        // ShownByFilters applies on both paths, so the vendor box and the tabs narrow the list
        // even when the box is blank.
        var f = DeviceSearchInput.Text.Trim();
        // A non-blank filter keeps the rows matching name, vendor or category with case ignored;
        // the vendor box and the Show tabs narrow the list further.
        DeviceGrid.ItemsSource = (string.IsNullOrEmpty(f) ? _all
            : _all!.Where(r => r.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                || r.Vendor.Contains(f, StringComparison.OrdinalIgnoreCase)
                || r.Category.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList()).Where(ShownByFilters).ToList();
    }

    /// <summary>
    /// Rebuilds the detail panel from scratch on each selection change. Clearing first stops
    /// controls from the previous device from piling up. When no DeviceRow is selected, for example
    /// after the filter drops the selected row, a placeholder is shown instead.
    /// </summary>
    private void OnDeviceSelected(object sender, SelectionChangedEventArgs e)
    {
        Detail.Children.Clear();
        if (DeviceGrid.SelectedItem is not DeviceRow r)
        {
            Detail.Children.Add(new TextBlock { Text = "Select a device", Foreground = Res("SoftBrush") });
            return;
        }

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Image
        {
            Width = 30, Height = 30, Margin = new Thickness(0, 0, 12, 0),
            Source = CategoryIcon.Instance.Convert(r.Category, typeof(ImageSource), null!, System.Globalization.CultureInfo.InvariantCulture) as ImageSource
        });
        head.Children.Add(new TextBlock { Text = r.Name, FontSize = 17, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 240, VerticalAlignment = VerticalAlignment.Center });
        Detail.Children.Add(head);

        // An update item is matched to the row by exact, case-sensitive device name, and the first
        // match wins. Two devices sharing one name would both show the first item's update.
        var item = _items.FirstOrDefault(i => i.Device == r.Name);
        if (item is not null)
        {
            Detail.Children.Add(new Border
            {
                Background = Res("GoodSoftBrush"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 14, 0, 0),
                Child = new TextBlock { Text = "Update available: " + item.NewText + " (" + item.Source + ")",
                    TextWrapping = TextWrapping.Wrap, Foreground = Res("GoodBrush"), FontWeight = FontWeights.SemiBold }
            });
        }

        Detail.Children.Add(Pair("Manufacturer", r.Vendor));
        Detail.Children.Add(Pair("Category", r.Category));
        Detail.Children.Add(Pair("Driver version", r.Version));
        Detail.Children.Add(Pair("Driver date", r.DateText + "  (" + r.AgeText + ")"));
        Detail.Children.Add(Pair("Signature", r.SignedText));
        // A blank hardware ID is shown as a dash rather than as an empty value.
        Detail.Children.Add(Pair("Hardware ID", string.IsNullOrEmpty(r.Source.DeviceId) ? "—" : r.Source.DeviceId));
        // The date note is added on its own line only when it is non-empty.
        Detail.Children.Add(Pair("Why this status", r.Why + (r.DateNote.Length > 0 ? "\n" + r.DateNote : "")));

        var ask = new Button { Content = "✦  Ask Rain AI about this device", Style = (Style)FindResource("GhostButton"),
            Margin = new Thickness(0, 18, 0, 0) };
        // The click handler captures r, so the question is always about the device that was
        // selected when this panel was built.
        ask.Click += (_, _) => OpenAi("Tell me about my " + r.Name + " — what it is, what this driver is, and whether it needs anything.", r);
        Detail.Children.Add(ask);
    }

    // --- Backups ---------------------------------------------------------

    private void LoadBackups()
    {
        try
        {
            // Counts the restore points from the service, and counts every subfolder of the backup
            // root as one saved copy; a missing root counts as zero. Any exception replaces the
            // summary with its message.
            var points = DriverUpdateService.ListRestorePoints();
            RestoreGrid.ItemsSource = points;
            var root = new DriverUpdateService().BackupRoot;
            int copies = Directory.Exists(root) ? Directory.GetDirectories(root).Length : 0;
            BackupsSub.Text = $"{points.Count} restore point(s) and {copies} saved copy(ies) of your drivers. BridaZo makes both before every update.";
        }
        catch (Exception ex) { BackupsSub.Text = "Could not read restore points: " + ex.Message; }
    }

    private void OnOpenBackups(object sender, RoutedEventArgs e)
    {
        try
        {
            var root = new DriverUpdateService().BackupRoot;
            // The folder is created first so Explorer can open it even before any backup exists.
            // The quotes keep a path with spaces as a single argument.
            Directory.CreateDirectory(root);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + root + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Status.Text = "Could not open the folder: " + ex.Message; }
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        // The type is fully qualified because the imported BridaZo.App.Tools namespace also has a
        // RestorePoint, which is used in LoadRestoreStatAsync.
        if (RestoreGrid.SelectedItem is not RainCleaner.Core.Drivers.RestorePoint p)
        {
            Status.Text = "Select a restore point first.";
            return;
        }
        // Only OK goes on; Cancel or closing the box returns with nothing changed.
        if (MsgBox.Show(this,
            $"Restore this PC to:\n{p.Description}\n({p.Created:yyyy-MM-dd HH:mm})?\n\nWindows will restart to finish. Save your work first.",
            "BridaZo", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

        // The history entry is written before RestoreTo is called, so it is recorded whether or
        // not the restore actually starts.
        HistoryLog.Add("Restore", p.Description);
        Status.Text = DriverUpdateService.RestoreTo(p.SequenceNumber)
            ? "Restore started — Windows will restart."
            : "Restore could not be started.";
    }

    private void OnAutoScan(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and "== true" turns the indeterminate null state into false.
        _settings.AutoScan = AutoScanBox.IsChecked == true;
        _settings.Save();
    }

    // --- Plan & prices ---------------------------------------------------

    private void RefreshPlan()
    {
        // Badge cases: Pro with a billing value gives "PRO · " plus that value; Pro without one
        // gives "PRO"; Free with ClockBehind set names the clock problem; otherwise the badge
        // reads "FREE".
        var st = _license.Load();
        PlanBadge.Text = st.IsPro ? "PRO" + (string.IsNullOrEmpty(st.Billing) ? "" : " · " + st.Billing)
            : st.ClockBehind ? "Free · PC clock is behind" : "FREE";
        PlanBadge.Foreground = st.IsPro ? Brushes.White : Res("SoftBrush");
        PlanPill.Background = st.IsPro ? Res("BlueBrush") : Res("PanelHiBrush");
        GoProCard.Visibility = st.IsPro ? Visibility.Collapsed : Visibility.Visible;
        ProStatus.Text = st.IsPro
            ? "BridaZo Pro is active on this PC. Thank you!"
            : "Free version — scanning, details, single updates and history are yours forever.";
    }

    private async Task LoadOfferAsync(string? typedKey = null)
    {
        // _offer must be set before ShowPrices and OnCheckDiscount read it, since both dereference
        // it with "!". typedKey passes on a key the user typed, or null when there is none.
        _offer = await _license.CheckLoyaltyAsync(typedKey);
        // Cleaner's own key, never the driver key.
        _cleanerKeyForBuy = _offer.Eligible ? _offer.CleanerKey : null;
        // Prices are redrawn whether or not the offer is eligible, so old struck-through prices
        // are cleared when an offer is no longer valid.
        ShowPrices();
        if (_offer.Eligible)
        {
            LoyaltyBanner.Visibility = Visibility.Visible;
            LoyaltyTitle.Text = $"{_offer.Percent}% off — thank you for owning Rain Cleaner Pro";
            LoyaltyText.Text = "Your discount is applied automatically at checkout. "
                + (_offer.Tier == "lifetime" ? "Lifetime owners get our biggest discount." : "Switch Rain Cleaner to a bigger plan and the discount grows.");
        }
        else LoyaltyBanner.Visibility = Visibility.Collapsed;
    }

    private void ShowPrices()
    {
        // Each price box is paired with its was-price box by index, so Plans must hold at least
        // three entries in monthly, yearly, lifetime order to match. Any plan name other than
        // monthly or yearly gets the " once" suffix.
        var boxes = new[] { (PriceMonthly, WasMonthly), (PriceYearly, WasYearly), (PriceLifetime, WasLifetime) };
        for (int i = 0; i < 3; i++)
        {
            var euros = Plans[i].Price;
            var suffix = Plans[i].Plan == "monthly" ? " / month" : Plans[i].Plan == "yearly" ? " / year" : " once";
            if (_offer!.Eligible)
            {
                // Worked example: a price of 9.99 at 25 percent off gives 9.99 × 75 / 100 =
                // 7.4925, which rounds to 7.49. AwayFromZero sends an exact half cent upward.
                var now = Math.Round(euros * (100 - _offer.Percent) / 100.0, 2, MidpointRounding.AwayFromZero);
                // The "0.00" format uses the current culture, so the decimal separator follows the
                // user's settings.
                boxes[i].Item1.Text = $"€{now:0.00}{suffix}";
                boxes[i].Item2.Text = $"€{euros:0.00}";
            }
            else
            {
                boxes[i].Item1.Text = $"€{euros:0.00}{suffix}";
                boxes[i].Item2.Text = "";
            }
        }
    }

    private async void OnCheckDiscount(object sender, RoutedEventArgs e)
    {
        Status.Text = "Checking your Rain Cleaner Pro key…";
        await LoadOfferAsync(CleanerKeyBox.Text);
        // The result message reads _offer after the await, so it reflects the key that was just
        // typed.
        Status.Text = _offer!.Eligible
            ? $"{_offer.Percent}% discount found."
            : "No Rain Cleaner Pro discount found for that key.";
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        // Checkout opens only after consent is given. The agreement box is coloured with BadBrush
        // to draw attention to it.
        if (ConsentBox.IsChecked != true)
        {
            Status.Text = "Please tick the agreement box first.";
            ConsentBox.Foreground = Res("BadBrush");
            return;
        }
        // The clicked button's Tag carries the plan name. It is passed to BuyUrl together with the
        // loyalty key, which is null when no offer applies.
        var plan = (string)((Button)sender).Tag;
        try
        {
            // UseShellExecute lets the system open the checkout address in the default browser.
            Process.Start(new ProcessStartInfo(_license.BuyUrl(plan, _cleanerKeyForBuy)) { UseShellExecute = true });
            Status.Text = "Opening the secure checkout in your browser…";
        }
        catch (Exception ex) { Status.Text = "Could not open the browser: " + ex.Message; }
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        Status.Text = "Activating…";
        (bool ok, string message) = await _license.ActivateAsync(KeyBox.Text);
        Status.Text = message;
        // The plan display is refreshed whatever the outcome, but only a successful activation is
        // logged to history.
        RefreshPlan();
        if (ok) HistoryLog.Add("Activated Pro", "");
    }

    private async Task RefreshLicenseAsync()
    {
        try
        {
            // In DevMode the stored license is left untouched and no refresh is attempted.
            if (App.DevMode)
                return;
            var st = _license.Load();
            // A refresh runs only when the state says it is due or a key is stored. Any failure is
            // swallowed, and the current plan display stays as it was.
            if (st.NeedsRefresh || !string.IsNullOrEmpty(st.Key))
            {
                await _license.RefreshAsync();
                RefreshPlan();
            }
        }
        catch { }
    }

    // --- Store screenshots ----------------------------------------------

    private void Shot(string path)
    {
        // Layout is forced at the current size before rendering. The bitmap is twice the size in
        // pixels at 192 DPI, twice the standard 96, so content 1000 by 700 wide and high becomes a
        // 2000 by 1400 PNG with the same layout.
        var element = (FrameworkElement)Content;
        int w = (int)element.ActualWidth, h = (int)element.ActualHeight;
        element.Measure(new Size(w, h));
        element.Arrange(new Rect(0, 0, w, h));
        element.UpdateLayout();
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w * 2, h * 2, 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        // Fill the whole surface first so no corner of the window is left transparent
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(Res("BgBrush"), null, new Rect(0, 0, w, h));
        rtb.Render(dv);
        // The element is rendered after the background, so it is drawn on top of it.
        rtb.Render(element);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private async Task Idle()
    {
        // Awaiting an empty call at ApplicationIdle priority returns only after higher-priority
        // dispatcher work, such as layout and rendering, has been processed.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Renders the app's screens to PNG (run with --screens).</summary>
    public async Task RenderScreenshotsAsync(string dir)
    {
        // A fixed window size gives every image the same dimensions. Each step below sets up the
        // screen, waits for idle and a short delay, then captures it.
        Directory.CreateDirectory(dir);
        Width = 1180;
        Height = 780;
        UpdateLayout();
        await Idle();
        await Task.Delay(500);

        // Ready to scan
        Shot(Path.Combine(dir, "home-idle.png"));

        // Scanning midway
        HeroBar.Visibility = Visibility.Visible;
        // The scanning frame is set by hand at 46 percent rather than taken from a running scan.
        Smooth(HeroBar, 46, 0);
        HeroTitle.Text = "Scanning…";
        HeroSub.Text = "Asking Windows Update for drivers made for this PC…";
        SetRing(0.46);
        RingText(null, "46%", "Scanning");
        await Idle();
        await Task.Delay(700);
        Shot(Path.Combine(dir, "home-scanning.png"));

        // Real scan result
        await ScanAsync();
        // This capture shows the result of a real ScanAsync run on this machine.
        await Idle();
        await Task.Delay(500);
        Shot(Path.Combine(dir, "home.png"));

        // Cleanup screen
        await ShotCleanupAsync(dir);

        // Devices
        GoTo("Devices");
        await Idle();
        // Selects the fourth row, or the last row when there are fewer: 2 rows gives index 1. An
        // empty grid is left with no selection.
        if (DeviceGrid.Items.Count > 0)
            DeviceGrid.SelectedIndex = Math.Min(3, DeviceGrid.Items.Count - 1);
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "devices.png"));

        // Problems
        GoTo("Problems");
        await Idle();
        await Task.Delay(2500);
        Shot(Path.Combine(dir, "problems.png"));

        // Backups & restore
        GoTo("Backups");
        await Idle();
        await Task.Delay(1500);
        Shot(Path.Combine(dir, "backups.png"));

        // Maintenance tools
        GoTo("Tools");
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "tools.png"));

        // Passport
        GoTo("Passport");
        await Idle();
        await Task.Delay(500);
        Shot(Path.Combine(dir, "passport.png"));

        // Security
        GoTo("Security");
        await Idle();
        await Task.Delay(2500);
        Shot(Path.Combine(dir, "security.png"));

        // Connectivity
        GoTo("Connectivity");
        await Idle();
        await Task.Delay(2500);
        Shot(Path.Combine(dir, "connectivity.png"));

        // Settings
        GoTo("Settings");
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "settings.png"));

        // Pro — the Cleaner discount
        _offer = new LoyaltyOffer(true, 30, "lifetime", "");
        ShowPrices();
        LoyaltyBanner.Visibility = Visibility.Visible;
        LoyaltyTitle.Text = "30% off — thank you for owning Rain Cleaner Pro";
        LoyaltyText.Text = "Your discount is applied automatically at checkout. Lifetime owners get our biggest discount.";
        GoTo("Pro");
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "pro.png"));

        // Ready-to-install updates
        GoTo("Home");
        // The update list is replaced with four fixed items, _scan is cleared and the problem
        // count is set to zero before the scan result is drawn from those items.
        _items.Clear();
        _items.Add(new UpdateItem { Device = "NVIDIA GeForce RTX 4060", Category = "DISPLAY", CurrentVersion = "32.0.15.6094", CurrentDate = new DateTime(2024, 8, 14), NewVersion = "581.57", NewDate = new DateTime(2026, 9, 30), Source = "NVIDIA", SizeBytes = 912_000_000 });
        _items.Add(new UpdateItem { Device = "Intel(R) Wi-Fi 6E AX211 160MHz", Category = "NET", CurrentVersion = "23.20.0.4", CurrentDate = new DateTime(2023, 10, 9), NewVersion = "23.160.0.4", NewDate = new DateTime(2026, 7, 21), Source = "Windows Update", SizeBytes = 41_200_000 });
        _items.Add(new UpdateItem { Device = "Realtek High Definition Audio", Category = "MEDIA", CurrentVersion = "6.0.9239.1", CurrentDate = new DateTime(2022, 11, 2), NewVersion = "6.0.9773.1", NewDate = new DateTime(2026, 5, 12), Source = "Windows Update", SizeBytes = 63_800_000 });
        _items.Add(new UpdateItem { Device = "Intel(R) Wireless Bluetooth(R)", Category = "BLUETOOTH", CurrentVersion = "22.240.0.2", CurrentDate = new DateTime(2023, 9, 1), NewVersion = "23.150.0.3", NewDate = new DateTime(2026, 6, 3), Source = "Windows Update", SizeBytes = 9_400_000 });
        _scan = null; StatDrivers.Text = "142"; ShowProblems(0); ShowScanResult();
        await Idle();
        await Task.Delay(400);
        Shot(Path.Combine(dir, "home-updates.png"));

        // Ask AI
        GoTo("Ai");
        // The chat page gets three bubbles in turn; AddBubble's first argument picks the side. It
        // also gets the first two default chips.
        AiFab.Visibility = Visibility.Collapsed;
        AiSub.Text = "Your driver copilot · 37 of 40 questions left today";
        AddBubble(false, "Hi! I can explain any driver in plain words and tell you what is worth doing. I only suggest — nothing changes on your PC unless you click.");
        AddBubble(true, "Do I need to update anything?");
        AddBubble(false, "Yes — four updates are offered for this PC, and the graphics driver is the one worth doing first.\n\nRain Driver makes a restore point before it installs anything, so you can go back in one click.");
        ShowChips(DefaultChips.Take(2));
        await Idle();
        await Task.Delay(300);
        Shot(Path.Combine(dir, "ai.png"));
    }

    /// <summary>True when the app runs from Program Files.</summary>
    private static bool IsInstalled =>
        Environment.ProcessPath is { } p && p.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fetches version JSON with a 12-second timeout and shows the update card only when the
    /// server's version is newer. A missing "version" property makes GetProperty throw, and that,
    /// like any network or JSON failure, is swallowed by the empty catch, leaving the card hidden.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        try
        {
            using var http = Net.Client(TimeSpan.FromSeconds(12));
            var json = await http.GetFromJsonAsync<JsonElement>("https://vendor.example/v1/version?product=driver");
            if (!Version.TryParse(json.GetProperty("version").GetString(), out var latest)) return;
            var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0);
            // Only major.minor.build are compared, so a server version that differs only in the
            // revision part never shows the card. Build is clamped to 0 because Version reports -1
            // when a version has no build part. For example, current 2.3 with build -1
            // becomes 2.3.0, and 2.3.0.0 from the server is not newer.
            if (new Version(latest.Major, latest.Minor, Math.Max(latest.Build, 0)) <= new Version(current.Major, current.Minor, Math.Max(current.Build, 0))) return;

            // Each link is accepted only when it starts with its expected prefix. Otherwise
            // _updateUrl or _setupUrl keeps whatever it held before.
            if (json.TryGetProperty("url", out var u) && (u.GetString() ?? "").StartsWith("https://vendor.example/"))
                _updateUrl = u.GetString();
            if (json.TryGetProperty("setup", out var st) && (st.GetString() ?? "").StartsWith("https://vendor.example/download/driver/"))
                _setupUrl = st.GetString();

            UpdateTitle.Text = "Version " + latest.ToString(3) + " is out";
            UpdateText.Text = json.TryGetProperty("notes", out var n) ? (n.GetString() ?? "") : ""; // server text: set via .Text, never as markup
            // "Update now" appears only when the app runs from Program Files and a setup link was
            // accepted; otherwise the button offers to get the new version.
            UpdateAppButton.Content = IsInstalled && _setupUrl != null ? "Update now" : "Get the new version";
            UpdateCard.Visibility = Visibility.Visible;
        }
        catch { }
    }
}
