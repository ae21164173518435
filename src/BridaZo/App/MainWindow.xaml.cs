using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BridaZo.App.Engine;
using Path = System.IO.Path;
using BridaZo.App.Presentation;
using DevicePassport = BridaZo.App.Presentation.DevicePassport;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
	// Rain AI state.
	private bool _aiBusy;
	private bool _aiWelcomed;
	private DeviceRow? _aiFocus;

	private SecurityReport? _audit;
	private bool _cleaning;
	private bool _oemBusy;
	private WatchRecord? _watch;
	private bool _toolBusy;
	private string? _cleanerKeyForBuy;
	private Mode _mode;
	private DriverScan.Result? _scan;
	private bool _restartNeeded;
	private Storyboard? _spin;
	private string? _setupUrl;

	private string AiLang => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

	private void OnAiToggle(object sender, RoutedEventArgs e)
	{
		if (AiDrawer.Visibility == Visibility.Visible) { AiDrawer.Visibility = Visibility.Collapsed; AiFab.Visibility = Visibility.Visible; }
		else OpenAi(null, null);
	}

	private async void OpenAi(string? question, DeviceRow? focus)
	{
		_aiFocus = focus;
		AiDrawer.Visibility = Visibility.Visible;
		AiFab.Visibility = Visibility.Collapsed;
		var license = _license.Load();
		AiEntitlement entitlement;
		// Any failure of the entitlement check, including no network, is treated as the "offline"
		// reason, so the drawer shows the offline paywall text instead of an error.
		try { entitlement = await _ai.CheckAsync(license); }
		catch { entitlement = new AiEntitlement(false, "offline", 0, 0); }

		AiPaywall.Visibility = entitlement.Allowed ? Visibility.Collapsed : Visibility.Visible;
		// The add-on buy button and the Pro button are mutually exclusive: "addon_required" offers
		// only the add-on, and every other refusal reason offers only Pro.
		AiBuyButton.Visibility = entitlement.Reason == "addon_required" ? Visibility.Visible : Visibility.Collapsed;
		AiProButton.Visibility = entitlement.Reason == "addon_required" ? Visibility.Collapsed : Visibility.Visible;
		AiInputRow.IsEnabled = entitlement.Allowed;
		if (!entitlement.Allowed)
		{
			AiPaywallText.Text = entitlement.Reason == "addon_required"
				? "Rain AI is a separate add-on for your plan, and it is included free with BridaZo Lifetime."
				: entitlement.Reason == "offline"
					? "Rain AI needs an internet connection. Everything else in BridaZo keeps working offline."
					: "Rain AI reads your scan like a driver engineer would and explains what matters in plain words, in your language. It is part of BridaZo Pro.";
			ShowChips([]);
			return;
		}
		AiSub.Text = $"Your driver copilot · {entitlement.Remaining} of {entitlement.LimitPerDay} questions left today";
		// The welcome bubble is added once per window lifetime, on the first allowed open, not on
		// every open.
		if (!_aiWelcomed)
		{
			_aiWelcomed = true;
			AddBubble(false, "Hi! I can explain any driver in plain words and tell you what is worth doing. I only suggest — nothing changes on your PC unless you click.\n\n" +
				(_all.Count == 0 ? "Run a scan first so I can see your hardware." : $"I can see {_all.Count} drivers from your last scan."));
		}
		ShowChips(DefaultChips);
		// A preset question is asked only when no other question is in flight; otherwise focus
		// goes to the input box.
		if (!string.IsNullOrEmpty(question) && !_aiBusy)
		{
			await AskAiAsync(question);
		}
		else AiInput.Focus();
	}

	private async void OnAiBuy(object sender, RoutedEventArgs e)
	{
		if (MsgBox.Show(this,
			"Rain AI is 4.99 EUR per month (taxes included), an online service that starts immediately at your request. You can cancel any time, " +
			"effective at the end of the paid period. You may withdraw within 14 days of buying it; if you have already used it, a proportionate amount " +
			"for the service provided may be deducted. Your statutory rights are not affected.\n\nContinue to the secure checkout?",
			"Rain AI", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
		try
		{
			var (ok, urlOrError) = await _license.AiCheckoutAsync(_license.Load());
			if (!ok) { MsgBox.Show(this, urlOrError, "Rain AI"); return; }
			Process.Start(new ProcessStartInfo(urlOrError) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			MsgBox.Show(this, "Could not open the payment page: " + ex.Message, "Rain AI");
		}
	}

	private void OnAiHealth(object sender, RoutedEventArgs e)
	{
		if (_all.Count == 0) { OpenAi(null, null); Status.Text = "Run a scan first, then ask for the health check."; return; }
		OpenAi("Give me a short health check of this PC's drivers: what is fine, what deserves a look first, and what I should do next. Keep it calm and concrete.", null);
	}

	private void OnAiPaywall(object sender, RoutedEventArgs e)
	{
		AiDrawer.Visibility = Visibility.Collapsed;
		AiFab.Visibility = Visibility.Visible;
		NavPro.IsChecked = true; // send them to the Pro and Rain AI page
	}

	private void OnAiKey(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) OnAiSend(sender, e);
	}

	private async void OnAiSend(object sender, RoutedEventArgs e)
	{
		var q = AiInput.Text.Trim();
		// Whitespace-only input and sends made while an answer is still streaming are both
		// ignored.
		if (q.Length == 0 || _aiBusy) return;
		AiInput.Text = "";
		await AskAiAsync(q);
	}

	private void ShowChips(IEnumerable<string> chips)
	{
		AiChips.Children.Clear();
		foreach (var chip in chips)
		{
			var button = new Button
			{
				Content = new TextBlock { Text = chip, TextWrapping = TextWrapping.Wrap, MaxWidth = 340 },
				Margin = new Thickness(0, 0, 8, 8),
				Padding = new Thickness(12, 7, 12, 7),
				Style = (Style)FindResource("GhostButton"),
				FontWeight = FontWeights.Normal,
				FontSize = 12,
			};
			// Each button's click handler asks its own chip text.
			var captured = chip;
			// A chip click while a question is running is dropped rather than queued.
			button.Click += async (_, _) => { if (!_aiBusy) await AskAiAsync(captured); };
			AiChips.Children.Add(button);
		}
	}

	private TextBlock AddBubble(bool user, string text)
	{
		var body = new TextBlock
		{
			Text = text,
			TextWrapping = TextWrapping.Wrap,
			Foreground = user ? Brushes.White : (Brush)FindResource("TextBrush"),
			LineHeight = 20,
		};
		AiMessages.Children.Add(new Border
		{
			Child = body,
			Padding = new Thickness(13, 10, 13, 10),
			Margin = new Thickness(user ? 40 : 0, 0, user ? 0 : 40, 10),
			CornerRadius = new CornerRadius(14),
			HorizontalAlignment = user ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
			Background = user ? (Brush)FindResource("BlueBrush") : (Brush)FindResource("PanelHiBrush"),
		});
		AiScroll.ScrollToEnd();
		return body;
	}

	private async Task AskAiAsync(string question)
	{
		_aiBusy = true;
		AiSend.IsEnabled = false;
		AiChips.Children.Clear();
		AddBubble(true, question);
		var bubble = AddBubble(false, "…");
		var first = true;
		try
		{
			// The assistant's context follows the device the drawer was opened for, or, when there
			// is none, whatever row is selected in the grid when the question is sent.
			var context = AiContext.Build(_all, _aiFocus ?? DeviceGrid.SelectedItem as DeviceRow, _updates);
			// Streamed pieces can arrive off the UI thread, so each one is marshalled through the
			// Dispatcher before touching the bubble.
			var (reply, remaining) = await _ai.AskAsync(_license.Load(), question, context, AiLang, piece =>
			{
				Dispatcher.Invoke(() =>
				{
					// The first piece replaces the "…" placeholder; every later piece is appended
					// to it.
					if (first) { bubble.Text = ""; first = false; }
					bubble.Text += piece;
					AiScroll.ScrollToEnd();
				});
			});
			// After streaming ends, the full reply is split into display text and action requests.
			// If stripping the actions leaves nothing, the raw reply is shown so the bubble never
			// ends up empty.
			var (clean, actions) = AiClient.Split(reply);
			bubble.Text = clean.Length == 0 ? reply : clean;
			foreach (var action in actions) AddActionCard(action);
			// A negative remaining count means the service sent no count, so the subtitle is left
			// as it was. Otherwise the text before the first '·' is kept and the count after it is
			// replaced, e.g. "Your driver copilot · 3 questions left today".
			if (remaining >= 0) AiSub.Text = AiSub.Text.Split('·')[0].TrimEnd() + $" · {remaining} questions left today";
			HistoryLog.Add("Rain AI", "Question answered");
		}
		catch (Exception ex)
		{
			bubble.Text = ex.Message;
		}
		finally
		{
			// Busy state is released in finally so a failed or thrown request never leaves input
			// and chips locked. Only two default chips are offered after a question.
			_aiBusy = false;
			AiSend.IsEnabled = true;
			ShowChips(DefaultChips.Take(2));
		}
	}

	/// <summary>An assistant action, always confirmed by the user — never automatic.</summary>
	private void AddActionCard(AiAction action)
	{
		string? label = action.Kind switch
		{
			"restore_point" => "Create a restore point now",
			"open_vendor_page" => "Open the manufacturer's support page",
			_ => null,
		};
		// Only the two action kinds listed above get a card. Any other kind is discarded before a
		// button is built.
		if (label is null) return; // unknown actions are never executed

		var panel = new StackPanel();
		panel.Children.Add(new TextBlock
		{
			Text = "Suggested: " + (action.Reason.Length > 0 ? action.Reason : label),
			TextWrapping = TextWrapping.Wrap,
			Foreground = (Brush)FindResource("SoftBrush"),
			Margin = new Thickness(0, 0, 0, 8),
		});
		var button = new Button
		{
			Content = label,
			Style = (Style)FindResource("PrimaryButton"),
		};
		button.Click += async (_, _) =>
		{
			button.IsEnabled = false;
			try
			{
				if (action.Kind == "restore_point")
				{
					Status.Text = Loc.T("Creating a restore point…");
					var r = await _restore.CreateRestorePointAsync("BridaZo — before driver work");
					Status.Text = r.Ok ? Loc.T("Restore point created.") : (Loc.T("Could not create one: ") + r.Error);
				}
				else
				{
					// Opens the first search hit's vendor page when it has one, and otherwise the
					// general Windows driver-installation guide.
					Process.Start(new ProcessStartInfo(_updates.Search(action.Query) is { Count: > 0 } found && !string.IsNullOrEmpty(found[0].VendorPageUrl)
						? found[0].VendorPageUrl!
						: "https://learn.microsoft.com/windows-hardware/drivers/install/driver-installation")
						{ UseShellExecute = true });
				}
			}
			catch (Exception ex)
			{
				Status.Text = Loc.T("That did not work: ") + ex.Message;
			}
			finally { button.IsEnabled = true; }
		};
		panel.Children.Add(button);
		AiMessages.Children.Add(new Border
		{
			Child = panel,
			Style = (Style)FindResource("Card"),
			Margin = new Thickness(0, 0, 40, 10),
		});
		AiScroll.ScrollToEnd();
	}

	// Render helpers.

	private static Brush Hex(string color) => (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

	private TextBlock Colored(string text, string color, double size = 13, bool bold = true, Thickness? margin = null)
	{
		var t = T(text, size, bold, "TextBrush", margin);
		t.Foreground = Hex(color);
		return t;
	}

	/// <summary>
	/// Any value other than Yes or No, such as unknown, is shown as "Cannot be determined" instead
	/// of either answer.
	/// </summary>
	private static string TriText(Tri t, string yes, string no) => t is Tri.No ? no : t is Tri.Yes ? yes : "Cannot be determined";

	private Border Card(UIElement child, double bottom = 14) => new()
	{
		Child = child,
		Style = (Style)FindResource("Card"),
		Margin = new Thickness(0, 0, 0, bottom),
	};

	private string? SavePath(string title, string name, string filter)
	{
		var dialog = new Microsoft.Win32.SaveFileDialog { Title = Loc.T(title), FileName = name, Filter = filter, OverwritePrompt = true };
		return dialog.ShowDialog(this) == true ? dialog.FileName : null;
	}

	// Security: protection status + known-vulnerable-driver check.

	private void BuildSecurity()
	{
		Header("Security", "How this PC protects the kernel, and whether any installed kernel driver is on a published list of known vulnerable or malicious drivers. Inspection only — BridaZo never removes or blocks a driver.");

		var statusPanel = new StackPanel();
		ToolBody.Children.Add(Card(statusPanel));
		statusPanel.Children.Add(T("Protection on this PC", 16, true));
		var holder = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
		statusPanel.Children.Add(holder);
		holder.Children.Add(T("Reading…", 12, false, "SoftBrush"));
		// The system read runs off the UI thread. A faulted or cancelled task, or a null result,
		// both show the "did not answer" text.
		Task.Run(SecurityAudit.ReadSystem).ContinueWith(t => Dispatcher.Invoke(() =>
		{
			holder.Children.Clear();
			if (t.Status != TaskStatus.RanToCompletion || t.Result is null)
			{
				holder.Children.Add(T(Loc.T("Windows did not answer the query, so this page cannot say anything. Restart the PC and try again."), 13, false, "SoftBrush"));
				return;
			}
			var s = t.Result;
			Row(holder, Loc.T("Virtualisation Based Security"), TriText(s.VirtualizationBasedSecurity, Loc.T("Turned on"), Loc.T("Off")));
			// HVCI passes an empty "yes" text to TriText because Yes is handled before it. The
			// locked-by-policy suffix is appended whatever the state is.
			Row(holder, Loc.T("Hypervisor-enforced code integrity (HVCI)"),
				(s.HypervisorEnforcedCodeIntegrity == Tri.Yes ? Loc.T("Turned on") : TriText(s.HypervisorEnforcedCodeIntegrity, "", Loc.T("Off"))) +
					(s.HvciLocked ? "; " + Loc.T("turned on by policy, locked") : ""));
			Row(holder, Loc.T("Microsoft vulnerable driver blocklist"), TriText(s.VulnerableDriverBlocklist, Loc.T("Turned on"), Loc.T("Off")));
			Row(holder, Loc.T("Windows Defender"), Loc.T(s.AntivirusName));
			if (s.NotNow.Length > 0) holder.Children.Add(T(Loc.T("Not right now: ") + Loc.T(s.NotNow), 12, false, "SoftBrush"));
			if (s.Note.Length > 0) holder.Children.Add(T(Loc.T(s.Note), 12, false, "SoftBrush"));
		}));

		var status = T("", 12, false, "SoftBrush", new Thickness(0, 10, 0, 0));
		var results = new StackPanel();
		var buttons = new WrapPanel();
		buttons.Children.Add(Btn("Check kernel drivers", () => RunAudit(status, results, false), primary: true));
		buttons.Children.Add(Btn("Only drivers that are running", () => RunAudit(status, results, true)));
		ToolBody.Children.Add(buttons);
		ToolBody.Children.Add(status);
		ToolBody.Children.Add(results);

		ToolBody.Children.Add(BuildScheduleCard(status));

		var list = BlocklistData.Current;
		// The snapshot date is taken from the first source only.
		ToolBody.Children.Add(T(list.Count == 0
			? "The bundled lists could not be loaded in this build."
			: "Lists bundled in this version: " + string.Join(" · ", list.Sources.Select(s => $"{s.Name}{(s.Version.Length > 0 ? " " + s.Version : "")} ({s.Entries} entries)")) +
				", snapshot " + list.Sources.FirstOrDefault()?.Built + ". " + string.Join(" ", list.Sources.Select(s => s.Name + ": " + s.Coverage)) + " A driver with no match is not thereby proven safe.",
			11, false, "SoftBrush", new Thickness(0, 14, 0, 0)));
	}

	private async void RunAudit(TextBlock status, StackPanel results, bool loadedOnly)
	{
		// Ignored while another tool run is active; RunGuarded is presumably what sets and clears
		// this flag.
		if (_toolBusy) return;
		results.Children.Clear();
		await RunGuarded(status, async () =>
		{
			var report = await Task.Run(() => SecurityAudit.Check(loadedOnly));
			_audit = report;
			HistoryLog.Add(Loc.T("Known-vulnerable-driver check"), Loc.T("match") + ": " + report.Matches.Count);
			status.Text = Loc.T("Checked ") + report.Checked + (loadedOnly ? Loc.T(" running kernel drivers") : Loc.T(" installed driver packages")) +
				Loc.T(" against ") + string.Join(Loc.T(" and "), report.List.Sources.Select(s => $"{s.Name} {s.Version}".Trim())) + ".";

			if (report.Matches.Count == 0)
			{
				results.Children.Add(T(Loc.T("No driver on either bundled list was found."), 14, true, "TextBrush"));
				results.Children.Add(T(Loc.T("That means nothing here is known-vulnerable as of the data this version ships with. It does not mean every driver has been reviewed, and a driver the user does not trust can always be one of the lucky ones."), 12, false, "SoftBrush"));
				return;
			}

			results.Children.Add(T(Loc.T("A match is an observation, not a verdict.") + " " + Loc.T("These lists track specific files, and an exact match is a strong signal Windows itself is built on. A name or category guess is only a lead — treat it as something to look into, never as a conclusion."), 12, false, "SoftBrush", new Thickness(0, 0, 0, 10)));

			if (report.Merged.Count > 0)
			{
				var dups = new StackPanel();
				dups.Children.Add(T(Loc.T("Each of these is on both lists"), 14, true));
				dups.Children.Add(T(Loc.T("Listed for the same file, so nothing here depends on the list a given version bundles today."), 11, false, "SoftBrush", new Thickness(0, 4, 0, 6)));
				foreach (var m in report.Merged)
				{
					// A merged entry without a current-list record falls back to its previous name
					// and is labelled as present on the Intel list only.
					var t = T(m.Current?.File ?? m.PreviousName + " (Intel only)", 13, true, "TextBrush");
					if (m.Current is not null) t.Inlines.Add(new System.Windows.Documents.Run($"   {m.Current.Category}, {m.Current.Count} {Loc.T("entries")}") { Foreground = (Brush)FindResource("SoftBrush"), FontWeight = FontWeights.Normal });
					dups.Children.Add(t);
				}
				results.Children.Add(Card(dups));
			}
			foreach (var m in report.Matches.OrderByDescending(m => m.Strong ? 1 : 0).ThenBy(m => (m.Hit ?? m.New!.Hits[0]).Driver))
			{
				var card = new StackPanel();
				// Strong matches carry Current; other matches fall back to Hit, which is assumed
				// non-null there.
				var fileName = m.Current?.File ?? m.Hit!.Name;
				card.Children.Add(T(m.Strong ? Loc.T("Exact file match") : Loc.T("Possible match — please look"), 12, true, m.Strong ? "DangerBrush" : "WarnBrush"));
				card.Children.Add(T(m.Proof ?? (Loc.T("File: ") + fileName), 14, true, "TextBrush", new Thickness(0, 2, 0, 0)));
				var meta = new List<string>();
				if (m.Current is not null)
				{
					meta.Add($"{m.Current.Source} {m.Current.Version}: {Loc.Is(m.Current.Category)}");
					// The hash is cut to at most 12 characters, so a shorter hash is shown whole.
					meta.Add($"{Loc.T("hash")} {m.Current.Hash.Substring(0, Math.Min(12, m.Current.Hash.Length))}…");
					meta.Add($"{Loc.T("list date")} {m.Current.Date}");
				}
				else
				{
					meta.Add($"{(m.Driver is { Length: > 0 } d ? Loc.T("package") + " " + d + ", " : "")}{Loc.Is(m.Hit!.Classification)} · SHA256 {m.Hit.Sha.Substring(0, Math.Min(12, m.Hit.Sha.Length))}…");
					meta.Add(m.Driver is { Length: > 0 } ? Loc.T("package ") + m.Driver : (m.Hit.Pdb is { Length: > 0 } ? "PDB " + m.Hit.Pdb : (m.Hit.Internal is { Length: > 0 } ? Loc.T("name inside the file: ") + m.Hit.Internal : fileName)));
				}
				card.Children.Add(T(string.Join(" · ", meta), 11, false, "TextBrush", new Thickness(0, 2, 0, 0)));
				card.Children.Add(T(m.Detail, 12, false, "SoftBrush", new Thickness(0, 4, 0, 2)));
				if (loadedOnly)
				{
					// The running-device lookup is done only for loaded-only checks, because only
					// then is the file known to be in use.
					var f = _scan?.Find(r => string.Equals(r.Original, fileName, StringComparison.OrdinalIgnoreCase) && r.Device is not null);
					card.Children.Add(T(f is not null ? $"{Loc.T("Currently in use by")} {Loc.Is(f.Device!.ClassLabel)}: {f.Device.DeviceName}" : $"{Loc.T("Currently in use by")} {fileName}", 12, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
				}
				// The note cards form a fixed precedence: no New entry, then notes that could not
				// be read, then no lines found, then the list's notes.
				if (m.New is null)
				{
					card.Children.Add(T(Loc.T("Note: on the current (Microsoft) list this file is recorded under a different name, and it may no longer be on this one — BridaZo does not add notes for a package’s alias name."), 11, false, "SoftBrush", new Thickness(0, 4, 0, 2)));
				}
				else if (!m.README)
				{
					card.Children.Add(T(Loc.T("Could not consult the list notes for this version. The entry itself is unchanged."), 11, false, "SoftBrush", new Thickness(0, 4, 0, 2)));
				}
				else if (m.New.Hits.Count == 0)
				{
					card.Children.Add(T(Loc.T("BridaZo found no line for this file in the list notes. That does not contradict the entry above, and it is not the same as the notes clearing the file: the notes are free text, only some list the site’s download mirrors, and the check does not rely on them."), 11, false, "SoftBrush", new Thickness(0, 4, 0, 2)));
				}
				else
				{
					card.Children.Add(T(Loc.T("The list’s notes on this file:"), 11, true, "SoftBrush", new Thickness(0, 4, 0, 0)));
					foreach (var n in m.New.RevocationNotes)
					{
						var rv = T(n.Note + "  (" + Loc.T("dated ") + n.Date + ")", 11, false, "TextBrush", new Thickness(0, 2, 0, 0));
						rv.Foreground = (Brush)FindResource(m.Strong ? "DangerBrush" : "WarnBrush");
						card.Children.Add(rv);
					}
					foreach (var n in m.New.ConfirmationNotes)
					{
						var t = T(n.Note + "  (" + Loc.T("dated ") + n.Date + ")", 11, false, "TextBrush", new Thickness(0, 2, 0, 0));
						t.Foreground = (Brush)FindResource("DangerBrush");
						card.Children.Add(t);
					}
					foreach (var n in m.New.LeadNotes)
					{
						card.Children.Add(T(n.Note + "  (" + Loc.T("dated ") + n.Date + ")", 11, false, "SoftBrush", new Thickness(0, 2, 0, 0)));
					}
				}
				results.Children.Add(Card(card));

				var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, -10, 0, 14) };
				// Without a SHA from either the hit or the first note hit, no remove button is
				// offered.
				var sha = m.Hit?.Sha ?? m.New?.Hits.FirstOrDefault()?.Sha;
				var dev = loadedOnly ? _scan?.FirstOrDefault(r => string.Equals(r.Original, fileName, StringComparison.OrdinalIgnoreCase))?.Device : null;
				if (sha is not null)
				{
					var remove = new Button { Content = Loc.T("Remove this driver…"), Style = (Style)FindResource("DangerButton"), Margin = new Thickness(0, 0, 8, 0) };
					remove.Click += async (_, _) =>
					{
						if (MsgBox.Show(this, $"{Loc.T("This file is on the published list of known vulnerable drivers.")}\n\n{Loc.Is(string.IsNullOrEmpty(m.Current?.File) ? m.Hit!.Name : m.Current!.File)}\n\n{Loc.T("Removing it is destructive, so it goes through Safe mode: the PC restarts and removes it before Windows follows its normal path for a driver in use, and without it there is no way to start. A restore point is created first. Use it when the driver is not one your PC needs — not because the list names it.")}", Loc.T("Remove a driver"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
						SafeTarget? target = null;
						// A device-bound, non-generic package with an INF name is removed as a
						// driver package. Otherwise the file name without ".sys" is looked up as
						// an inbox driver. If neither matches, nothing is changed.
						if (dev is not null && !dev.IsGeneric && dev.InfName is { Length: > 0 })
							target = new SafeTarget(SafeKind.DriverPackage, dev.InfName, dev.DeviceName, dev.ManufacturerLabel, null, null);
						else if (_inbox.Search(null, fileName.Replace(".sys", "", StringComparison.OrdinalIgnoreCase)) is { Count: > 0 } inbox)
							target = new SafeTarget(SafeKind.InboxDriver, fileName.Replace(".sys", "", StringComparison.OrdinalIgnoreCase), fileName, "Windows", null, null);
						if (target is null) { HistoryLog.Add("Driver", "could not identify the driver on disk for " + fileName); status.Text = Loc.T("Could not match this file to anything BridaZo can remove safely.") + " " + Loc.T("Nothing was changed."); return; }
						// The Safe mode confirmation is a second gate after the warning dialog
						// above; declining either one leaves the PC untouched.
						if (!await ConfirmSafeMode(target)) return;
						var job = LifeRaft.Create(target);
						HistoryLog.Add((target.Kind == SafeKind.InboxDriver ? "Driver" : "Driver package") + $" {target.RestartLabel} (list match)", target.Label);
						// The history entry is written before the restart starts, so the record
						// survives the reboot.
						job.StartAndRestart();
						status.Text = Loc.T("The PC is restarting. After it starts, open BridaZo and go back to Transaction to finish.");
					};
					actions.Children.Add(remove);
					if (!loadedOnly) actions.Children.Add(Btn(Loc.T("Show its packages"), () => { new DriverExplorer().Show(); }));
				}
				results.Children.Add(actions);
			}
		});
	}

	private void SaveText(string title, string name, string filter, string text, TextBlock status)
	{
		var path = SavePath(title, name, filter);
		if (path is null) return;
		try
		{
			Export.WriteFile(path, text);
			status.Text = "Saved " + path;
			HistoryLog.Add("Exported", path);
		}
		catch (Exception ex)
		{
			status.Text = "Could not save the file: " + ex.Message;
		}
	}

	// Wi-Fi / Bluetooth / USB4: what Windows and the installed drivers actually report.

	private async void BuildConnectivity()
	{
		Header("Connectivity", "What Windows and the installed drivers report about Wi-Fi, Bluetooth and USB4 / Thunderbolt. Nothing is measured and nothing is guessed from a product name: where Windows cannot tell, this page says so.");
		var list = new StackPanel();
		ToolBody.Children.Add(list);
		var status = T("", 12, false, "SoftBrush", new Thickness(0, 6, 0, 0));
		list.Children.Add(T("Reading adapters…", 13, false, "SoftBrush"));
		try
		{
			var items = await Task.Run(() => Connectivity.Run());
			list.Children.Clear();
			// An empty adapter list is read as the device query failing, not as a PC without
			// adapters.
			if (items.Count == 0)
			{
				list.Children.Add(T("Windows did not answer the device query, so this page cannot say anything. Restart the PC and try again.", 13, false, "SoftBrush"));
				return;
			}
			foreach (var it in items)
			{
				var p = new StackPanel();
				p.Children.Add(T(it.Area, 12, false, "SoftBrush"));
				p.Children.Add(T(it.Name, 16, true, "TextBrush", new Thickness(0, 2, 0, 0)));
				// Green for Supported or Detected, red for Problem, and grey for any other status
				// string.
				p.Children.Add(Colored(it.Status, it.Status == "Supported" || it.Status == "Detected" ? "#FF059669" : it.Status == "Problem" ? "#FFDC2626" : "#FF64748B", 13, true, new Thickness(0, 4, 0, 0)));
				foreach (var f in it.Facts) p.Children.Add(T(f, 12, false, "TextBrush", new Thickness(0, 4, 0, 0)));
				if (it.Note.Length > 0) p.Children.Add(T(it.Note, 12, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
				list.Children.Add(Card(p, 10));
			}
			var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
			// The export carries a schema tag and a UTC round-trip ("o") timestamp with the
			// adapter items.
			actions.Children.Add(Btn("Save as JSON…", () => SaveText("Save the connectivity report", "bridazo-connectivity.json", "JSON (*.json)|*.json", Export.Json(new { schema = "bridazo.connectivity/1", generated = DateTime.UtcNow.ToString("o"), items }, true), status)));
			list.Children.Add(actions);
			list.Children.Add(status);
		}
		catch (Exception ex)
		{
			App.Log("connectivity failed: " + ex);
			list.Children.Clear();
			list.Children.Add(T("Could not read the adapters: " + ex.Message, 13, false, "SoftBrush"));
		}
	}

	private Border BuildRollbackCard(TextBlock status)
	{
		var panel = new StackPanel();
		panel.Children.Add(T("Can I go back?", 16, true));
		panel.Children.Add(T("For each third-party driver: which way back BridaZo can verify — the version saved in your Passports, a restore point, the copies from a protected update. It does not try a rollback to find out, and it does not guess whether Windows still has the previous driver.", 12, false, "SoftBrush", new Thickness(0, 4, 0, 10)));
		var result = new StackPanel();
		var row = new WrapPanel();
		row.Children.Add(Btn("Check the ways back", async () =>
		{
			result.Children.Clear();
			result.Children.Add(T(Loc.T("Reading…"), 12, false, "SoftBrush"));
			try
			{
				var report = await Task.Run(() => BridaZo.App.Tools.Rollback.Check(_scan)) ;
				result.Children.Clear();
				// Every WayBack value without its own label, including None, falls through to
				// "Could not be determined". None is still coloured with the danger brush in box.
				string label(WayBack w) => w switch { WayBack.Verified => Loc.T("A known version is on disk — how to get it back is below"), WayBack.Restorable => Loc.T("No driver copy on disk, but a restore point includes it"), WayBack.Recoverable => Loc.T("No local copy, but Life Raft / Transaction saved one"), WayBack.Probably => Loc.T("No copy found anywhere BridaZo looks"), _ => Loc.T("Could not be determined") };
				void box(WayBack w, string body) { var t = T(label(w), 13, true, w == WayBack.Verified ? "TextBrush" : w == WayBack.None ? "DangerBrush" : "SoftBrush"); result.Children.Add(t); result.Children.Add(T(body, 12, false, "SoftBrush", new Thickness(0, 2, 0, 10))); }
				// The four boxes always render in a fixed order: saved version, restore point,
				// saved copy, not found. Each box shows its own Way.
				box(report.Store.Way, report.Store.Body + (report.Store.ManifestReason is { Length: > 0 } r ? "\n" + r : ""));
				box(report.Store.Restore.Way, report.Store.Restore.Body + (report.Restore.CreatedFlag is { Length: > 0 } ? "\n" + report.Restore.CreatedFlag : ""));
				box(report.Store.Recoverable.Way, report.Store.Recoverable.Body);
				box(report.Store.Probably.Way, report.Store.Probably.Body);
			}
			catch (Exception ex) { status.Text = Loc.T("The check failed: ") + ex.Message; }
		}));
		panel.Children.Add(row); panel.Children.Add(result);
		return Card(panel); 
	}
}
