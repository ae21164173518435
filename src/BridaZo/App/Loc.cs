using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace BridaZo.App;

/// <summary>
/// In-place UI localization. A timer rewrites displayed text, tooltips included, using the
/// translations in the embedded Loc.json. Untranslated text stays English.
/// Because it works on the visual tree, anything added at runtime gets translated the next tick.
/// </summary>
internal static class Loc
{
    // Exact whole-string key -> value; {0}/{1} templates compiled to regexes; everything else
    // is a plain substring replace (longest first).
    private static readonly List<(string From, string To)> Plain = new();
    private static readonly List<(Regex Rx, string To)> Templates = new();
    private static readonly Dictionary<string, string> Cache = new();
    private static DispatcherTimer? _timer;
    public static string Language { get; private set; } = "en";

    public static void Start()
    {
        try
        {
            Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BridaZo.Loc.json");
            // Language is set before this return, so it reports the UI language even when no
            // translations load.
            if (stream == null || Language == "en") return; // English is the source text itself
            var all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream);
            if (all == null || !all.TryGetValue(Language, out var map)) return;
            // Longest keys first, so a long phrase is replaced before a shorter one it contains.
            // Templates are tried in the same order.
            foreach (var (k, v) in map.OrderByDescending(x => x.Key.Length))
            {
                if (k.StartsWith('=')) { Exact[k[1..]] = v; continue; } // '=' prefix: exact whole-string match
                if (Regex.IsMatch(k, @"\{\d\}"))
                {
                    // Each {n} becomes a lazy named group "gn", anchored at both ends, so "Deleted
                    // {0} files" matches only a whole string of that shape.
                    var rx = "^" + Regex.Replace(Regex.Escape(k), @"\\\{(\d)\}", m => "(?<g" + m.Groups[1].Value + ">.+?)") + "$";
                    Templates.Add((new Regex(rx, RegexOptions.Singleline), v));
                }
                else Plain.Add((k, v));
            }
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(350) };
            _timer.Tick += (_, _) =>
            {
                try { foreach (Window w in Application.Current.Windows) Walk(w); } catch { }
            };
            _timer.Start();
        }
        catch { /* a missing translation never breaks the UI: it stays English */ }
    }

    private static readonly Dictionary<string, string> Exact = new();
    // Strings that are already translated values: translating them again would only re-scan them.
    private static readonly HashSet<string> Outputs = new();

    public static string T(string s)
    {
        // WPF objects get translated from several threads; the cache must not be shared unlocked.
        lock (Cache) return TCore(s);
    }

    private static string TCore(string s)
    {
        // A value this class already produced is returned unchanged, so translated text is not
        // translated again on the next tick.
        if (string.IsNullOrEmpty(s) || Plain.Count + Templates.Count + Exact.Count == 0 || Outputs.Contains(s)) return s ?? "";
        if (Cache.TryGetValue(s, out var hit)) return hit;
        if (Exact.TryGetValue(s, out var whole)) { Outputs.Add(whole); return whole; }
        var cur = s;
        foreach (var (rx, to) in Templates)
        {
            var m = rx.Match(cur);
            if (m.Success)
            {
                // Captured values are translated again through T, which re-enters the same lock on
                // this thread; Monitor allows that. A placeholder with no matching group stays
                // literal.
                cur = Regex.Replace(to, @"\{(\d)\}", mm => m.Groups["g" + mm.Groups[1].Value].Success
                    ? T(m.Groups["g" + mm.Groups[1].Value].Value) : mm.Value);
                break;
            }
        }
        // Plain substring replacement runs only when no template matched.
        if (cur == s)
            foreach (var (from, to) in Plain)
                if (cur.Contains(from, StringComparison.Ordinal)) cur = cur.Replace(from, to, StringComparison.Ordinal);
        // bounded: ever-changing value strings can not grow the cache or the output set forever
        if (Cache.Count < 4000) { Cache[s] = cur; Outputs.Add(cur); }
        return cur;
    }

    private static void Walk(DependencyObject d)
    {
        switch (d)
        {
            case Run r: Set(r.Text, v => r.Text = v); break;
            case TextBlock tb:
                // A TextBlock with inlines is left to its Run children, because assigning Text
                // would replace them.
                if (tb.Inlines.Count == 0) Set(tb.Text, v => tb.Text = v);
                break;
            case HeaderedContentControl hcc when hcc.Header is string hs: Set(hs, v => hcc.Header = v); break;
            case ContentControl cc when cc.Content is string cs: Set(cs, v => cc.Content = v); break;
        }
        if (d is FrameworkElement fe && fe.ToolTip is string tip) Set(tip, v => fe.ToolTip = v);
        if (d is Visual || d is Visual3D)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) Walk(VisualTreeHelper.GetChild(d, i));
        // Inline text lives in a logical tree the visual tree does not expose
        if (d is TextBlock tb2) foreach (Inline il in tb2.Inlines) Walk(il);
        else if (d is Span sp) foreach (Inline il in sp.Inlines) Walk(il);
    }

    private static void Set(string cur, Action<string> apply)
    {
        if (string.IsNullOrWhiteSpace(cur)) return;
        var next = T(cur);
        // Assigns only on a change, so unchanged text is not written every 350 ms.
        if (next != cur) apply(next);
    }
}
