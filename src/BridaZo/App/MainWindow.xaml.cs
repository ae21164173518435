/*
 * Runs the Rain AI chat page and builds the Security and Connectivity tool pages and the rollback
 * card. Opening the chat first checks entitlement against the stored license, then shows either
 * the paywall or the conversation. A question goes through AskAiAsync, which streams reply pieces
 * into a placeholder bubble, then splits suggested actions out of the reply and shows them as
 * cards the user must click. The _aiBusy flag is checked by every path that starts a question
 * (send, Enter, chips, OpenAi), so one question runs at a time. Tool pages add cards to ToolBody,
 * do slow reads off the UI thread, and export through SavePath and Export.
 */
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
using BridaZo.App.Ai;
using BridaZo.App.Tools;

namespace BridaZo.App;

public partial class MainWindow : Window
{
	// Rain AI state.
	private bool _aiBusy;
	/// <summary>
	/// Set on the first allowed open, so the greeting bubble is added only once while the window
	/// lives.
	/// </summary>
	private bool _aiWelcomed;
	/// <summary>
	/// Overwritten on every OpenAi call, so opening from the toggle clears it; AskAiAsync uses it
	/// before the grid selection.
	/// </summary>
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

	/// <summary>
	/// Two-letter code of the current UI culture, for example "en", sent with each question.
	/// </summary>
	private string AiLang => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

	private void OnAiToggle(object sender, RoutedEventArgs e)
	{
		// A visible page is hidden and the floating button comes back; otherwise the page opens
		// with no question and no focused device.
		if (AiPage.Visibility == Visibility.Visible) { AiPage.Visibility = Visibility.Collapsed; AiFab.Visibility = Visibility.Visible; }
		else OpenAi(null, null);
	}

	private async void OpenAi(string? question, DeviceRow? focus)
	{
		_aiFocus = focus;
		GoTo("Ai");
		AiFab.Visibility = Visibility.Collapsed;
		var license = _license.Load();
		AiEntitlement entitlement;
		// Any failure of the entitlement check is treated as reason "offline" with zero counts, so
		// the page shows the offline paywall text instead of throwing.
		try { entitlement = await _ai.CheckAsync(license); }
		catch { entitlement = new AiEntitlement(false, "offline", 0, 0); }

		AiPaywall.Visibility = entitlement.Allowed ? Visibility.Collapsed : Visibility.Visible;
		// Reason "addon_required" shows the buy button and hides the Pro button; any other reason
		// does the reverse.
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
			// Passing an empty list removes the chips, so nothing on a blocked page can start a
			// question.
			ShowChips([]);
			return;
		}
		// With Remaining 7 and LimitPerDay 20 this reads "… · 7 of 20 questions left today";
		// AskAiAsync later rewrites the part after the '·'.
		AiSub.Text = $"Your driver copilot · {entitlement.Remaining} of {entitlement.LimitPerDay} questions left today";
		if (!_aiWelcomed)
		{
			_aiWelcomed = true;
			AddBubble(false, "Hi! I can explain any driver in plain words and tell you what is worth doing. I only suggest — nothing changes on your PC unless you click.\n\n" +
				(_all.Count == 0 ? "Run a scan first so I can see your hardware." : $"I can see {_all.Count} drivers from your last scan."));
		}
		ShowChips(DefaultChips);
		// A question passed in is asked only when none is running; otherwise the input box gets
		// focus.
		if (!string.IsNullOrEmpty(question) && !_aiBusy)
		{
			await AskAiAsync(question);
		}
		else AiInput.Focus();
	}

	private async void OnAiBuy(object sender, RoutedEventArgs e)
	{
		// Checkout starts only if the user confirms with OK; Cancel or closing the box returns
		// without any network call.
		if (MsgBox.Show(this,
			"Rain AI is 4.99 EUR per month (taxes included), an online service that starts immediately at your request. You can cancel any time, " +
			"effective at the end of the paid period. You may withdraw within 14 days of buying it; if you have already used it, a proportionate amount " +
			"for the service provided may be deducted. Your statutory rights are not affected.\n\nContinue to the secure checkout?",
			"Rain AI", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
		try
		{
			// The second value is the checkout URL when ok is true and an error message when it is
			// false; the URL opens through the shell in the default browser.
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
		// Without scan results the page still opens, and the status line tells the user to scan
		// first.
		if (_all.Count == 0) { OpenAi(null, null); Status.Text = "Run a scan first, then ask for the health check."; return; }
		OpenAi("Give me a short health check of this PC's drivers: what is fine, what deserves a look first, and what I should do next. Keep it calm and concrete.", null);
	}

	private void OnAiPaywall(object sender, RoutedEventArgs e)
	{
		AiPage.Visibility = Visibility.Collapsed;
		AiFab.Visibility = Visibility.Visible;
		GoTo("Pro"); // send them to the Pro and Rain AI page
	}

	private void OnAiKey(object sender, KeyEventArgs e)
	{
		// Enter reuses the send handler, which works because KeyEventArgs is a RoutedEventArgs.
		if (e.Key == Key.Enter) OnAiSend(sender, e);
	}

	private async void OnAiSend(object sender, RoutedEventArgs e)
	{
		var q = AiInput.Text.Trim();
		// The box is not cleared when the input is blank or a question is running, so typed text
		// is kept.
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
			// A chip click while a question is running is dropped rather than queued.
			button.Click += async (_, _) => { if (!_aiBusy) await AskAiAsync(chip); };
			AiChips.Children.Add(button);
		}
	}

	/// <summary>
	/// User bubbles are right-aligned in the blue brush, and assistant bubbles are left-aligned.
	/// The inner TextBlock is returned so the caller can rewrite it while a reply streams in.
	/// </summary>
	private TextBlock AddBubble(bool user, string text)
	{
		var body = new TextBlock
		{
			Text = text,
			TextWrapping = TextWrapping.Wrap,
			Foreground = user ? Brushes.White : (Brush)FindResource("TextBrush"),
			LineHeight = 20,
		};
		AiThread.Children.Add(new Border
		{
			Child = body,
			Padding = new Thickness(13, 10, 13, 10),
			Margin = new Thickness(user ? 40 : 0, 0, user ? 0 : 40, 10),
			CornerRadius = new CornerRadius(14),
			HorizontalAlignment = user ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
			Background = user ? (Brush)FindResource("BlueBrush") : (Brush)FindResource("PanelHiBrush"),
		});
		ThreadScroller.ScrollToEnd();
		return body;
	}

	private async Task AskAiAsync(string question)
	{
		// The busy flag is set before the first await, so a second click cannot slip in while this
		// question starts.
		_aiBusy = true;
		AiSend.IsEnabled = false;
		AiChips.Children.Clear();
		AddBubble(true, question);
		// This placeholder is cleared by the first streamed piece, or replaced by the error text
		// if the call fails.
		var bubble = AddBubble(false, "…");
		var first = true;
		try
		{
			// The context covers all scanned rows, the focused device (or else the grid
			// selection), and the known updates.
			var context = AiContext.Build(_all, _aiFocus ?? DeviceGrid.SelectedItem as DeviceRow, _updates);
			var (reply, remaining) = await _ai.AskAsync(_license.Load(), question, context, AiLang, piece =>
			{
				// Dispatcher.Invoke runs each piece on the UI thread and waits for it, so the
				// bubble and scroller are only touched from that thread.
				Dispatcher.Invoke(() =>
				{
					if (first) { bubble.Text = ""; first = false; }
					bubble.Text += piece;
					ThreadScroller.ScrollToEnd();
				});
			});
			// Split separates the action markup from the visible text; if nothing readable is
			// left, the raw reply is shown instead.
			var (clean, actions) = AiClient.Split(reply);
			bubble.Text = clean.Length == 0 ? reply : clean;
			foreach (var action in actions) AddActionCard(action);
			// A negative count is skipped. With "Your driver copilot · 7 of 20 questions left
			// today" and remaining 6, the text before '·' is kept, giving "Your driver copilot · 6
			// questions left today".
			if (remaining >= 0) AiSub.Text = AiSub.Text.Split('·')[0].TrimEnd() + $" · {remaining} questions left today";
			HistoryLog.Add("Rain AI", "Question answered");
		}
		catch (Exception ex)
		{
			// The failure shows up in the answer bubble itself, not in a dialog.
			bubble.Text = ex.Message;
		}
		finally
		{
			// This runs on success and on failure, so the input is always re-enabled, and only the
			// first two default chips come back.
			_aiBusy = false;
			AiSend.IsEnabled = true;
			ShowChips(DefaultChips.Take(2));
		}
	}

	/// <summary>An assistant action, always confirmed by the user — never automatic.</summary>
	private void AddActionCard(AiAction action)
	{
		// Only these two kinds get a label; any other kind yields null.
		string? label = action.Kind switch
		{
			"restore_point" => "Create a restore point now",
			"open_vendor_page" => "Open the manufacturer's support page",
			_ => null,
		};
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
		button.Click += (_, _) => Ai_RunAction(action, button);
		panel.Children.Add(button);
		AiThread.Children.Add(new Border
		{
			Child = panel,
			Style = (Style)FindResource("Card"),
			Margin = new Thickness(0, 0, 40, 10),
		});
		ThreadScroller.ScrollToEnd();
	}

	// Render helpers.

	private static Brush Hex(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

	/// <summary>
	/// Built through T with the usual text brush, which is then replaced by the hex color.
	/// </summary>
	private TextBlock Colored(string text, string color, double size = 13, bool bold = true, Thickness? margin = null)
	{
		var t = T(text, size, bold, "TextBrush", margin);
		t.Foreground = Hex(color);
		return t;
	}

	/// <summary>
	/// Any Tri value other than Yes or No gives "Cannot be determined".
	/// </summary>
	private static string TriText(Tri t, string yes, string no) => t is Tri.No ? no : t is Tri.Yes ? yes : "Cannot be determined";

	private Border Card(UIElement child, double bottom = 14) => new()
	{
		Child = child,
		Style = (Style)FindResource("Card"),
		Margin = new Thickness(0, 0, 0, bottom),
	};

	/// <summary>
	/// The title is localized through Loc.T; returns null when the dialog is cancelled.
	/// </summary>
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
		// The system read runs off the UI thread; ShowSystemSecurity shows the rows, or a "did not
		// answer" line when the read failed.
		Task.Run(SecurityAudit.ReadSystem).ContinueWith(t => ShowSystemSecurity(holder, t));

		// Both audit buttons and the schedule card share one status line and one results panel;
		// the second button passes true to check only running drivers.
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
		// Each source is listed as name, version (left out when empty) and entry count. The
		// snapshot date comes from the first source only.
		ToolBody.Children.Add(T(list.Count == 0
			? "The bundled lists could not be loaded in this build."
			: "Lists bundled in this version: " + string.Join(" · ", list.Sources.Select(s => $"{s.Name}{(s.Version.Length > 0 ? " " + s.Version : "")} ({s.Entries} entries)")) +
				", snapshot " + list.Sources.FirstOrDefault()?.Built + ". " + string.Join(" ", list.Sources.Select(s => s.Name + ": " + s.Coverage)) + " A driver with no match is not thereby proven safe.",
			11, false, "SoftBrush", new Thickness(0, 14, 0, 0)));
	}

	private void SaveText(string title, string name, string filter, string text, TextBlock status)
	{
		// Cancelling the dialog leaves the status line unchanged.
		var path = SavePath(title, name, filter);
		if (path is null) return;
		try
		{
			Export.WriteFile(path, text);
			status.Text = "Saved " + path;
			// Only a successful write is added to the history log; a failure only changes the
			// status line.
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
			// The adapter query runs on the thread pool; the rest of the method continues on the
			// UI thread and replaces the "Reading" line.
			var items = await Task.Run(() => Connectivity.Run());
			list.Children.Clear();
			// When there are no items, the method returns before the save button is added, so an
			// empty report cannot be exported.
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
				// One color is used for "Supported" or "Detected", another for "Problem", and a
				// third for every other status.
				p.Children.Add(Colored(it.Status, it.Status == "Supported" || it.Status == "Detected" ? "#FF059669" : it.Status == "Problem" ? "#FFDC2626" : "#FF64748B", 13, true, new Thickness(0, 4, 0, 0)));
				foreach (var f in it.Facts) p.Children.Add(T(f, 12, false, "TextBrush", new Thickness(0, 4, 0, 0)));
				if (it.Note.Length > 0) p.Children.Add(T(it.Note, 12, false, "SoftBrush", new Thickness(0, 6, 0, 0)));
				list.Children.Add(Card(p, 10));
			}
			var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
			// The lambda runs on each click, so the UTC timestamp in "o" round-trip format records
			// the moment of saving, not of reading.
			actions.Children.Add(Btn("Save as JSON…", () => SaveText("Save the connectivity report", "bridazo-connectivity.json", "JSON (*.json)|*.json", Export.Json(new { schema = "bridazo.connectivity/1", generated = DateTime.UtcNow.ToString("o"), items }, true), status)));
			list.Children.Add(actions);
			list.Children.Add(status);
		}
		catch (Exception ex)
		{
			// The full exception goes to the log, while the page shows only its message.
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
			// Each click clears the earlier results first, and any failure is reported in the
			// shared status line with a localized prefix.
			result.Children.Clear();
			try
			{
				await RunRollbackInspector(status, result);
			}
			catch (Exception ex) { status.Text = Loc.T("The check failed: ") + ex.Message; }
		}));
		panel.Children.Add(row); panel.Children.Add(result);
		return Card(panel); 
	}
}
