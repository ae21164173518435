/*
 * Measures the active IPv4 connection (gateway and public pings plus a DnsProbe race) and turns
 * that reading into advice cards. It also applies and reverts three system changes: the adapter's
 * DNS via netsh, the multimedia NetworkThrottlingIndex registry value, and the TCP auto-tuning
 * level. Each apply stores the earlier value in a JSON state file only when that setting is not
 * already flagged as changed, so repeated applies keep the first original. Each revert reads that
 * value back and clears the flag. State is reloaded from disk on every call rather than held in
 * the instance, and changes are recorded in ActionHistory with before and after values.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using RainCleaner.Core.History;
using System.Net.NetworkInformation;

namespace RainCleaner.Core.Network;

/// <summary>The honest part of the Internet screen. It measures, finds the fastest DNS for this
/// line, and shows what Windows quietly does to a connection. It only makes a change on a button
/// press and keeps the earlier value.</summary>
public sealed class InternetTuner
{
    private const string MultimediaKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    /// <summary>
    /// Recomputed on each access and shared by State and Save; the RevertHint written by Log points
    /// users at this same file name.
    /// </summary>
    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RainCleaner", "network-state.json");

    /// <summary>Measure the connection. Pings and a DNS race, each bounded.</summary>
    public NetworkReading Measure(bool includeDns = true)
    {
        var (adapter, gateway, dns, _, linkSpeed) = ActiveAdapter();
        // Only the median is kept for the gateway; with no IPv4 gateway the ping is skipped and
        // GatewayMs stays null.
        var gatewayMs = gateway is null ? null : PingMedian(gateway, 4);
        var (internetMs, jitter) = PingWithJitter("1.1.1.1", 5);

        var candidates = DnsProbe.Known.ToList();
        // The current resolver is raced under the name "current" only when it is not already a
        // known entry; if it is, Race still flags that entry as current through its ordinal
        // address match.
        if (dns is not null && !candidates.Any(r => r.Address == dns))
        {
            candidates.Insert(0, ("current", dns));
        }

        // With includeDns false the list is empty, so Advice later finds neither a current nor a
        // best resolver and the DNS card gets an empty detail and is not worthwhile.
        return new NetworkReading
        {
            Adapter = adapter, Gateway = gateway, CurrentDns = dns,
            GatewayMs = gatewayMs, InternetMs = internetMs, Jitter = jitter, LinkSpeedBps = linkSpeed,
            Dns = includeDns ? DnsProbe.Race(candidates, dns) : Array.Empty<DnsResult>(),
        };
    }

    /// <summary>A connection that is up, has a gateway, and is the one carrying the traffic.
    /// Picked by link speed among those with a gateway, since a wired adapter and Wi-Fi can both
    /// be up at once and only one is in use.</summary>
    private static (string Adapter, string? Gateway, string? Dns, string? SecondDns, long? LinkSpeed) ActiveAdapter()
    {
        try
        {
            var best = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.Speed)
                .FirstOrDefault(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                           && !g.Address.Equals(System.Net.IPAddress.Any)));

            // An empty adapter name means nothing usable was found; ApplyDns tests for exactly
            // this.
            if (best is null) return ("", null, null, null, null);

            var ip = best.GetIPProperties();
            var gateway = ip.GatewayAddresses
                .FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString();
            var dns = ip.DnsAddresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();

            // The first two IPv4 DNS servers become primary and secondary; a non-positive reported
            // speed becomes null.
            return (best.Name, gateway, dns.FirstOrDefault(), dns.ElementAtOrDefault(1), best.Speed > 0 ? best.Speed : null);
        }
        catch { return ("", null, null, null, null); }
    }

    private static double? PingMedian(string host, int count) => PingWithJitter(host, count).Median;

    private static (double? Median, double? Jitter) PingWithJitter(string host, int count)
    {
        var times = new List<double>();
        try
        {
            using var ping = new Ping();
            // Failed or timed-out replies are skipped rather than counted, and an exception ends
            // the loop but keeps the replies gathered so far.
            for (var i = 0; i < count; i++)
            {
                var reply = ping.Send(host, 1200);
                if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
            }
        }
        catch { }

        if (times.Count == 0) return (null, null);
        times.Sort();
        // Upper middle for even counts: sorted [10, 12, 30, 31] gives index 2, so 30.
        var median = times[times.Count / 2];
        // Because the list is sorted, the mean of neighbouring gaps equals (max − min) / (n − 1):
        // [10, 12, 30] gives gaps 2 and 18, so 10. A single reply gives 0.
        var spread = times.Count < 2 ? 0 : times.Zip(times.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        return (median, spread);
    }

    /// <summary>What Windows does to a connection, each marked measured or advice.</summary>
    public IReadOnlyList<NetTweak> Advice(NetworkReading reading)
    {
        var list = new List<NetTweak>();

        var dns = reading.Dns.FirstOrDefault(d => d.IsCurrent);
        // Race orders by median with non-answering servers last, so the first non-current entry is
        // the fastest alternative.
        var best = reading.Dns.FirstOrDefault(d => !d.IsCurrent);
        // For example "24 ms → Cloudflare 11 ms"; when the current resolver never answered, only
        // the alternative is shown.
        var dnsDetail = best is null ? ""
            : dns?.MedianMs is not null ? $"{dns.MedianMs:0} ms → {best.Name} {best.MedianMs:0} ms"
            : $"{best.Name} {best.MedianMs:0} ms";
        // Both medians must be known and the gain must be at least 8 ms: 24 against 11 saves 13,
        // so the card is worthwhile.
        var dnsWorthwhile = dns?.MedianMs is not null && best?.MedianMs is not null
            && dns.MedianMs - best.MedianMs >= 8;
        // Applied comes from the saved state, not from what the adapter currently uses.
        list.Add(new NetTweak { Id = "net.tweak.dns", Applied = State().DnsChanged, Worthwhile = dnsWorthwhile, Measurable = true, Detail = dnsDetail });

        // The registry DWORD 0xFFFFFFFF reads back as the int -1, which is why the comparisons use
        // the unchecked cast.
        var throttle = Throttle();
        list.Add(new NetTweak
        {
            Id = "net.tweak.throttle",
            Applied = throttle == unchecked((int)0xFFFFFFFF),
            Worthwhile = throttle is null or 10,          // only the default costs anything
            Measurable = false,
            Detail = throttle is null ? "10" : throttle == unchecked((int)0xFFFFFFFF) ? "off" : throttle.Value.ToString(),
        });

        // Text taken after the colon on the netsh line; null when the line was not found or netsh
        // failed.
        var autotune = NetshValue("Auto-Tuning Level");
        list.Add(new NetTweak
        {
            Id = "net.tweak.autotuning",
            Applied = string.Equals(autotune, "normal", StringComparison.OrdinalIgnoreCase),
            Worthwhile = autotune is not null && !string.Equals(autotune, "normal", StringComparison.OrdinalIgnoreCase),
            Measurable = false,
            Detail = autotune ?? "",
        });

        // A DNS flush changes nothing persistent, so this card is never applied and always
        // offered.
        list.Add(new NetTweak { Id = "net.tweak.flush", Applied = false, Worthwhile = true, Measurable = false });
        return list;
    }

    // ------------------------------------------------------------ apply and revert

    /// <summary>Point the adapter at a resolver, keeping what it was. The second
    /// address is optional: some networks only need a primary, and a bad secondary helps nothing.</summary>
    public bool ApplyDns(string address, string? secondary = null)
    {
        // The adapter is looked up again at apply time and may differ from the one the reading was
        // taken on.
        var (adapter, _, current, currentSecond, _) = ActiveAdapter();
        // All input is checked before any state is read or netsh is run.
        if (adapter.Length == 0) return false;
        if (!System.Net.IPAddress.TryParse(address, out _)) return false;
        if (secondary is not null && !System.Net.IPAddress.TryParse(secondary, out _)) return false;

        var state = State();
        // Only the first apply captures the originals, so switching from one resolver to another
        // still reverts to the pre-change setup.
        if (!state.DnsChanged)
        {
            state.Adapter = adapter;
            state.DnsBefore = current;
            state.DnsWasAutomatic = IsDnsAutomatic(adapter);
            // A DHCP-assigned secondary is not saved, since reverting to DHCP brings it back.
            state.DnsSecondBefore = state.DnsWasAutomatic ? null : currentSecond;
        }

        // Setting a static source replaces the list with this one server; the secondary is added
        // at index 2 only after that succeeds, and its own result does not affect ok.
        var ok = Netsh($"interface ipv4 set dnsservers name=\"{adapter}\" source=static address={address} register=primary validate=no");
        if (ok && secondary is not null) Netsh($"interface ipv4 add dnsservers name=\"{adapter}\" address={secondary} index=2 validate=no");

        // On failure nothing is saved, so an earlier flag and its originals stay as they were.
        if (ok)
        {
            state.DnsChanged = true;
            Save(state);
            Flush();
        }

        // Logged whether or not netsh succeeded; Log records a failure with After equal to Before.
        Log(HistoryKind.DnsChange, "DNS " + (current ?? "automatic") + " → " + address + (secondary is null ? "" : ", " + secondary),
            "dns", state.DnsWasAutomatic ? "automatic (DHCP)" : (current ?? "unknown"),
            address + (secondary is null ? "" : ", " + secondary), adapter, ok);
        return ok;
    }

    /// <summary>Put the adapter's DNS back exactly as it was, including back to DHCP.</summary>
    public bool RevertDns()
    {
        var state = State();
        // Without a recorded change, or without the adapter it was made on, there is nothing to
        // put back.
        if (!state.DnsChanged || state.Adapter is null) return false;

        // A missing earlier address is treated like DHCP, because there is no static value to
        // restore.
        var ok = state.DnsWasAutomatic || state.DnsBefore is null
            ? Netsh($"interface ipv4 set dnsservers name=\"{state.Adapter}\" source=dhcp")
            : Netsh($"interface ipv4 set dnsservers name=\"{state.Adapter}\" source=static address={state.DnsBefore} register=primary validate=no");
        if (ok && state.DnsSecondBefore is not null) Netsh($"interface ipv4 add dnsservers name=\"{state.Adapter}\" address={state.DnsSecondBefore} index=2 validate=no");

        var backTo = state.DnsWasAutomatic || state.DnsBefore is null ? "automatic (DHCP)" : state.DnsBefore + (state.DnsSecondBefore is null ? "" : ", " + state.DnsSecondBefore);
        if (ok)
        {
            state.DnsChanged = false;
            Save(state);
            Flush();
        }

        // Adapter is known to be non-null from the check above.
        Log(HistoryKind.DnsChange, "DNS put back → " + backTo, "dns", "changed by Rain Cleaner", backTo, state.Adapter!, ok, isRevert: true);
        return ok;
    }

    /// <summary>Take away the network-throttling index Windows keeps for its own media players,
    /// which caps other traffic while one is playing. Recorded, and reverted by value.</summary>
    public bool ApplyThrottle()
    {
        var state = State();
        // Null here means the value did not exist, which the revert turns back into a deleted
        // value.
        if (!state.ThrottleChanged) state.ThrottleBefore = Throttle();

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(MultimediaKey, true);
            // A missing key returns false before anything is saved.
            if (key is null) return false;
            // Stored as a DWORD with all bits set, the value the Advice card reports as "off".
            key.SetValue("NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), RegistryValueKind.DWord);

            state.ThrottleChanged = true;
            Save(state);
            Log(HistoryKind.NetTweak, "NetworkThrottlingIndex → off", "NetworkThrottlingIndex", (state.ThrottleBefore?.ToString() ?? "not set (10)"), "off (0xFFFFFFFF)");
            return true;
        }
        catch { return false; }
    }

    public bool RevertThrottle()
    {
        var state = State();
        if (!state.ThrottleChanged) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(MultimediaKey, true);
            if (key is null) return false;
            // Deleting restores the original absent state; a value already gone is not an error.
            if (state.ThrottleBefore is null) key.DeleteValue("NetworkThrottlingIndex", throwOnMissingValue: false);
            else key.SetValue("NetworkThrottlingIndex", state.ThrottleBefore.Value, RegistryValueKind.DWord);

            state.ThrottleChanged = false;
            Save(state);
            Log(HistoryKind.NetTweak, "NetworkThrottlingIndex put back", "NetworkThrottlingIndex", "off (0xFFFFFFFF)", state.ThrottleBefore?.ToString() ?? "not set (10)", isRevert: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Autotuning normal is already the default; this sets it back to normal.</summary>
    public bool ApplyAutotuning()
    {
        var state = State();
        // The earlier level is stored as the text netsh printed.
        if (!state.AutotuneChanged) state.AutotuneBefore = NetshValue("Auto-Tuning Level");
        var ok = Netsh("int tcp set global autotuninglevel=normal");
        if (ok) { state.AutotuneChanged = true; Save(state); }
        Log(HistoryKind.NetTweak, "TCP auto-tuning → normal", "autotuninglevel", state.AutotuneBefore ?? "unknown", "normal", null, ok);
        return ok;
    }

    public bool RevertAutotuning()
    {
        var state = State();
        // Without a captured earlier level there is nothing to pass back to netsh.
        if (!state.AutotuneChanged || state.AutotuneBefore is null) return false;
        // Lowercased because the printed level is reused as a command argument.
        var ok = Netsh("int tcp set global autotuninglevel=" + state.AutotuneBefore.ToLowerInvariant());
        if (ok) { state.AutotuneChanged = false; Save(state); }
        Log(HistoryKind.NetTweak, "TCP auto-tuning put back", "autotuninglevel", "normal", state.AutotuneBefore, null, ok, isRevert: true);
        return ok;
    }

    public static bool Flush() => Run("ipconfig.exe", "/flushdns");

    public bool RevertAll()
    {
        var any = false;
        // The compound |= evaluates every call, so all three reverts run even after one succeeds;
        // the result is true if any did.
        any |= RevertDns();
        any |= RevertThrottle();
        any |= RevertAutotuning();
        return any;
    }

    // ------------------------------------------------------------ plumbing

    private static NetState State()
    {
        try
        {
            // A missing, unreadable or malformed file yields a fresh state with every flag false,
            // which reads as nothing to revert.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<NetState>(File.ReadAllText(StatePath)) ?? new NetState()
                : new NetState();
        }
        catch { return new NetState(); }
    }

    private static void Save(NetState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void Log(HistoryKind kind, string summary, string setting, string before, string after, string? adapter = null, bool ok = true, bool isRevert = false)
    {
        // Any setting other than the first two maps to the auto-tuning undo action.
        var action = setting switch { "dns" => "dns.revert", "NetworkThrottlingIndex" => "throttle.revert", _ => "autotuning.revert" };
        // Revert entries are not themselves reversible, and a failed change keeps After equal to
        // Before.
        var entry = new HistoryEntry
        {
            Kind = kind, Origin = ActionHistory.Origin, Summary = summary,
            Reversible = isRevert ? Reversibility.No : Reversibility.Yes,
            RevertHint = isRevert ? null : "Internet screen → Put back. The previous value is kept in network-state.json.",
            Before = { [setting] = before }, After = { [setting] = ok ? after : before },
            Outcome = ok ? HistoryOutcome.Ok : HistoryOutcome.Failed,
        };
        if (adapter is not null) entry.Before["adapter"] = adapter;
        // Only a successful apply gets an undo action.
        if (ok && !isRevert) entry.Undo["action"] = action;
        ActionHistory.Record(entry);
    }

    private static int? Throttle()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(MultimediaKey);
            // A value of any type other than DWORD is treated as absent.
            return key?.GetValue("NetworkThrottlingIndex") as int?;
        }
        catch { return null; }
    }

    /// <summary>
    /// Empty output when netsh fails contains no "DHCP", so the adapter is then taken as static.
    /// </summary>
    private static bool IsDnsAutomatic(string adapter) =>
        RunAndRead("netsh.exe", "interface ipv4 show dnsservers name=\"" + adapter + "\"").Contains("DHCP", StringComparison.OrdinalIgnoreCase);

    private static string? NetshValue(string setting)
    {
        // Lines split on '\n' keep a trailing '\r', which the Trim below removes.
        foreach (var line in RunAndRead("netsh.exe", "int tcp show global").Split('\n'))
        {
            if (!line.Contains(setting, StringComparison.OrdinalIgnoreCase)) continue;
            // Splitting at the first colon keeps any later colons inside the value.
            var parts = line.Split(':', 2);
            if (parts.Length == 2) return parts[1].Trim();
        }
        return null;
    }

    /// <summary>
    /// The shape of network-state.json: a changed flag per setting plus the values needed to
    /// restore it.
    /// </summary>
    private sealed class NetState
    {
        public bool DnsChanged { get; set; }
        public string? Adapter { get; set; }
        public string? DnsBefore { get; set; }
        public string? DnsSecondBefore { get; set; }
        public bool DnsWasAutomatic { get; set; }
        public int? ThrottleBefore { get; set; }
        public bool ThrottleChanged { get; set; }
        public string? AutotuneBefore { get; set; }
        public bool AutotuneChanged { get; set; }
    }

    private static bool Netsh(string arguments) => Run("netsh.exe", arguments);

    private static bool Run(string exe, string arguments)
    {
        try
        {
            // Success is exit code 0; any exception when starting is caught and reported as false.
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return false;
            // If the process is still running after 30 seconds, reading ExitCode throws and the
            // catch returns false.
            p.WaitForExit(30000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static string RunAndRead(string exe, string arguments)
    {
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return "";
            // Standard output is read to the end before waiting, so a full pipe cannot hold the
            // process open.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(30000);
            return output;
        }
        catch { return ""; }
    }
}
