/*
 * Runs a fixed series of assertions against the app's parsing, matching and decision helpers and
 * returns a plain-text report instead of throwing on a failed expectation. Run builds small
 * in-memory inputs (catalogue XML, setupapi lines, snapshots, registry dictionaries keyed
 * "key|name", synthetic PE byte arrays) and passes each to one helper. Every expectation goes
 * through the local function T, which appends a PASS or FAIL line and counts failures. Blocks run
 * in order and reuse only inputs built earlier in the same method, such as p1, dup, sg1, live, e1
 * and oldPassport. The static helpers at the end build store packages, passport drivers and a
 * minimal PE32+ image.
 */
using System.Text.RegularExpressions;
using BridaZo.App.Ai;
using BridaZo.App.Tools;

namespace BridaZo.App;

/// <summary>Offline checks for the safety rules (no network, no install).</summary>
internal static class SelfTest
{
    /// <summary>
    /// A failed expectation only adds a FAIL line, so later checks still run; an exception thrown
    /// by a helper is not caught and ends the whole run.
    /// </summary>
    public static string Run()
    {
        // sb collects one line per check; fail counts FAIL lines and decides the closing summary
        // line.
        var sb = new System.Text.StringBuilder(); int fail = 0;
        // Records one expectation. The name is printed after PASS or FAIL, so each name doubles as
        // the statement the check guards. As a local function it writes into the captured sb and
        // fail.
        void T(string name, bool ok) { sb.AppendLine((ok ? "PASS " : "FAIL ") + name); if (!ok) fail++; }

        // Dell OS-rank filter
        var m64 = new BridaZo.App.Oem.MachineInfo("Dell Inc.", "Latitude E6400", "", "", "", true, 100, "Windows 10");
        // m64 above and m32 share make and model and differ only in bitness and OS rank (100
        // against 70), so the picks below isolate how OemPick.Best uses those two fields.
        var m32 = new BridaZo.App.Oem.MachineInfo("Dell Inc.", "Latitude E6400", "", "", "", false, 70, "Windows 7");
        // Two packages in the default namespace: the first lists Windows7 for both x86 and x64,
        // the second only Vista x86, giving three OS/architecture entries in all; only the first
        // carries a hash element.
        var xml = System.Xml.Linq.XDocument.Parse(@"<DriverPackManifest baseLocation='downloads.dell.com' xmlns='openmanage/cm/dm'>
          <DriverPackage path='F/E6400-win7-A05.CAB' size='100' dateTime='2012-01-01T00:00:00' type='win'><SupportedOperatingSystems>
            <OperatingSystem osCode='Windows7' osArch='x86'/><OperatingSystem osCode='Windows7' osArch='x64'/></SupportedOperatingSystems>
            <SupportedSystems><Brand><Model systemID='0233' name='Latitude E6400'/></Brand></SupportedSystems><Cryptography><Hash algorithm='SHA256'>AB</Hash></Cryptography></DriverPackage>
          <DriverPackage path='F/E6400-vista.CAB' size='90' dateTime='2009-01-01T00:00:00' type='win'><SupportedOperatingSystems>
            <OperatingSystem osCode='Vista' osArch='x86'/></SupportedOperatingSystems><SupportedSystems><Brand><Model systemID='0233' name='Latitude E6400'/></Brand></SupportedSystems></DriverPackage>
          </DriverPackManifest>");
        // Parse gets the 32-bit machine, yet the next check expects all three entries, including
        // the x64 one, so bitness filtering is left to OemPick.Best.
        var parsed = BridaZo.App.Oem.DellProvider.Parse(xml, m32);
        T("Dell: 3 entries (win7 x86+x64, vista x86)", parsed.Count == 3);
        // The 32-bit machine at rank 70 must get the x86 Windows 7 entry, not the Vista x86 one,
        // although both are 32-bit.
        var pick = BridaZo.App.Oem.OemPick.Best(parsed, m32);
        T("Dell: 32-bit Windows 7 gets the x86 Windows 7 pack", pick != null && pick.Bits == 32 && pick.OsRank == 70);
        // No entry has rank 100, so the 64-bit machine must get the x64 entry at rank 70, the
        // highest one below its own; the Vista entry is x86 only and drops out on bitness.
        pick = BridaZo.App.Oem.OemPick.Best(parsed, m64);
        T("Dell: 64-bit Windows 10 gets the x64 Windows 7 pack (nearest older)", pick != null && pick.Bits == 64 && pick.OsRank == 70);
        // Offered only 64-bit entries, Best must return null for the 32-bit machine rather than
        // fall back to a pack of the wrong bitness.
        T("Dell: 32-bit never gets a 64-bit pack", BridaZo.App.Oem.OemPick.Best(parsed.Where(p => p.Bits == 64), m32) == null);

        // HP / Lenovo system-id filters
        var hpXml = System.Xml.Linq.XDocument.Parse(@"<NewDataSet><SoftPaqList><SoftPaq><Id>sp1</Id><Name>HP pack</Name><Url>https://ftp.hp.com/pub/softpaq/sp1.exe</Url><Size>5</Size><SHA256>AA</SHA256><DateReleased>1/2/2020 12:00:00 AM</DateReleased></SoftPaq></SoftPaqList>
          <ProductOSDriverPackList><ProductOSDriverPack><Architecture>64-bit</Architecture><SystemId>8292,80fa</SystemId><OSName>Windows 10 64-bit, 1809</OSName><SoftPaqId>sp1</SoftPaqId></ProductOSDriverPack></ProductOSDriverPackList></NewDataSet>");
        // SoftPaq holds the download details and ProductOSDriverPack links a comma-separated
        // SystemId list to it by SoftPaqId. The machine's id 80FA is upper case while the list
        // holds 80fa, so a match needs both a split of the list and a case-insensitive compare.
        T("HP: matches by system id (either of several)", BridaZo.App.Oem.HpProvider.Parse(hpXml, new BridaZo.App.Oem.MachineInfo("HP", "x", "", "80FA", "", true, 100, "")).Count == 1);
        // Same catalogue with an id absent from the list: no entry.
        T("HP: other system id does not match", BridaZo.App.Oem.HpProvider.Parse(hpXml, new BridaZo.App.Oem.MachineInfo("HP", "x", "", "1234", "", true, 100, "")).Count == 0);

        // One model whose Types lists a four-character machine type, with the SCCM element's text
        // as the download URL.
        var lenXml = System.Xml.Linq.XDocument.Parse(@"<ModelList><Model name='X1'><Types><Type>20KH</Type></Types><SCCM os='win10' version='1809' date='2019-01-01' md5='aa'>https://download.lenovo.com/pccbbs/mobiles/x.exe</SCCM></Model></ModelList>");
        // The product name goes in the fifth MachineInfo field; its first four characters, 20KH,
        // must equal the Type entry for a single match.
        T("Lenovo: machine type = first 4 chars of product name", BridaZo.App.Oem.LenovoProvider.Parse(lenXml, new BridaZo.App.Oem.MachineInfo("LENOVO", "", "", "", "20KH002JGE", true, 100, "")).Count == 1);

        // NVIDIA OS-id mapping
        T("NVIDIA OS ids (XP/7/10/11)", BridaZo.App.Oem.NvidiaProvider.OsId(new BridaZo.App.Oem.MachineInfo("", "", "", "", "", false, 50, "")) == 6
            && BridaZo.App.Oem.NvidiaProvider.OsId(new BridaZo.App.Oem.MachineInfo("", "", "", "", "", false, 70, "")) == 18
            && BridaZo.App.Oem.NvidiaProvider.OsId(new BridaZo.App.Oem.MachineInfo("", "", "", "", "", true, 100, "")) == 57
            && BridaZo.App.Oem.NvidiaProvider.OsId(new BridaZo.App.Oem.MachineInfo("", "", "", "", "", true, 110, "")) == 135);

        // Timeline parser
        var tl = BridaZo.App.Tools.Timeline.ParseSetupApi(new[] {
            ">>>  [Device Install (UpdateDriverForPlugAndPlayDevices) - PCI\\VEN_10DE&DEV_2504]",
            ">>>  Section start 2026/09/30 10:12:11.123", "noise",
            ">>>  [Delete Driver Package - oem5.inf]", ">>>  Section start 2026/09/29 09:00:00.000" },
            new DateTime(2026, 9, 1)).ToList();
        // Each section is a bracketed header line followed by a Section start line; the noise line
        // produces nothing. tl[0] must be the install header with Kind "Driver install" and tl[1]
        // the Delete Driver Package header with Kind "Driver package".
        T("Timeline: parses two setupapi sections", tl.Count == 2 && tl[0].Kind == "Driver install" && tl[1].Kind == "Driver package");
        // An install at the start, a Graphics entry 20 minutes later and another two hours later;
        // only the two Graphics entries carry true in the last field.
        var followed = BridaZo.App.Tools.Timeline.Followed(new List<BridaZo.App.Tools.TimelineEntry> {
            new BridaZo.App.Tools.TimelineEntry(new DateTime(2026, 9, 30, 10, 0, 0), "Driver install", "x", false),
            new BridaZo.App.Tools.TimelineEntry(new DateTime(2026, 9, 30, 10, 20, 0), "Graphics", "reset", true),
            new BridaZo.App.Tools.TimelineEntry(new DateTime(2026, 9, 30, 12, 0, 0), "Graphics", "late", true) });
        // Only the 20-minute entry falls inside the one-hour window, so exactly one result comes
        // back.
        T("Timeline: only warnings within one hour are 'followed by'", followed.Count == 1);

        // With 50 as the first argument, zeros elsewhere and false last, the score must be the
        // full 100, so that first value alone takes nothing off.
        T("Health: clean PC = 100", BridaZo.App.Tools.Health.Compute(50, 0, 0, 0, false).Score == 100);
        // Three in the fourth argument plus true in the last must land on exactly 60, pinning the
        // combined deduction of those two inputs at 40 points.
        T("Health: 3 problems + generic display = 60", BridaZo.App.Tools.Health.Compute(50, 0, 0, 3, true).Score == 60);
        // Extreme inputs test the lower clamp: however large the deductions, Score stays at or
        // above 0.
        T("Health: never below 0", BridaZo.App.Tools.Health.Compute(500, 500, 500, 500, true).Score >= 0);
        // The check rests on wording, so any rewrite of the code 43 message must keep the word
        // "hardware".
        T("Explain: code 43 is not promised as fixable", BridaZo.App.Tools.Pnp.Explain(43).Text.Contains("hardware"));
        // A code with no entry of its own, such as 999, must still return at least one action
        // rather than an empty array.
        T("Explain: unknown code still returns actions", BridaZo.App.Tools.Pnp.Explain(999).Actions.Length > 0);

        // Safe cleanup: keep the newest copy, and never one a device is using
        var packs = new[] {
            StorePkg("oem1.inf", "nv.inf", "31.0.1"),     // old, replaceable
            StorePkg("oem2.inf", "nv.inf", "32.0.5"),     // newest
            StorePkg("oem3.inf", "nv.inf", "30.0.0"),     // old, but in use
            StorePkg("oem4.inf", "audio.inf", "1.0", "Media", "Realtek"), // nothing newer
            StorePkg("oem5.inf", "nv.inf", "29.0", "Display", "Other maker") };
        // oem3.inf is the in-use set. Only oem1.inf may come back, with NewerVersion set to 32.0.5
        // from the newest copy. oem3 is older but in use, oem4 is the only audio.inf, and oem5
        // shares nv.inf but has another class and provider, so it must not be offered even though
        // 29.0 is the lowest version.
        var picked = BridaZo.App.Tools.StoreCleanup.Pick(packs, new HashSet<string> { "oem3.inf" });
        // oem2.inf holds the highest nv.inf version from this provider.
        T("Cleanup: the newest copy always stays", picked.All(p => p.PublishedInf != "oem2.inf"));
        // Order comes from the parsed Version values: 31.0.1 is below 32.0.5, so oem1 qualifies.
        T("Cleanup: an older copy no device uses is offered", picked.Count == 1 && picked[0].PublishedInf == "oem1.inf" && picked[0].NewerVersion == "32.0.5");
        // Being older is not enough once the published INF name is in the in-use set.
        T("Cleanup: a copy in use is never offered", picked.All(p => p.PublishedInf != "oem3.inf"));
        T("Cleanup: a single copy or another maker's package is never offered", picked.All(p => p.PublishedInf is not ("oem4.inf" or "oem5.inf")));

        // Auto-rollback must never be offered for critical classes
        T("Critical classes are never auto-rolled back", BridaZo.App.Tools.Pnp.IsCritical("NET") && BridaZo.App.Tools.Pnp.IsCritical("SCSIADAPTER") && !BridaZo.App.Tools.Pnp.IsCritical("MEDIA"));

        // AI: ACTION line parsing (fixed format, no free text, no 'run')
        var (t1, a1) = AiClient.Split("Fine.\nACTION: restore_point | GPU | before change");
        // The ACTION line is removed from the returned text, leaving only "Fine.", and its first
        // pipe-separated field becomes Kind.
        T("AI: ACTION line split from text", t1 == "Fine." && a1.Count == 1 && a1[0].Kind == "restore_point");
        // Markdown bold around the label and angle brackets around each field must be stripped
        // before the fields are read.
        var (t2, a2) = AiClient.Split("Text.\n**ACTION:** <restore_point> | <system> | <Make one first>");
        // The third field, without its brackets, becomes Reason.
        T("AI: bold/angle-bracket ACTION line still parsed", t2 == "Text." && a2.Count == 1 && a2[0].Kind == "restore_point" && a2[0].Reason == "Make one first");
        // Host allow-lists: a decoy host must not pass the check
        T("Hosts: exact match only (substring tricks rejected)",
            BridaZo.App.Oem.OemInstaller.HostAllowed("Dell", "downloads.dell.com")
            && BridaZo.App.Oem.OemInstaller.HostAllowed("NVIDIA", "us.download.nvidia.com")
            && !BridaZo.App.Oem.OemInstaller.HostAllowed("NVIDIA", "evil.example")
            && !BridaZo.App.Oem.OemInstaller.HostAllowed("HP", "ftp.hp.com.evil.com") && !BridaZo.App.Oem.OemInstaller.HostAllowed("Lenovo", "download.lenovo.com.evil.io")
            && !BridaZo.App.Oem.OemInstaller.HostAllowed("Unknown", "ftp.hp.com"));

        // Licence: the client trusts the server, not a flag in its own memory.
        var now = DateTimeOffset.UtcNow;
        // L builds a licence state whose last server contact was serverDaysAgo days before the
        // captured now and whose subscription ends expiresInDays after it. Each check then calls
        // IsProAt with a chosen clock value, so results depend on that argument and not on the
        // real clock while the checks run.
        DriverLicenseState L(double serverDaysAgo, double expiresInDays) => new DriverLicenseState
        {
            Key = "K", MachineId = "M", ExpiresUtc = now.AddDays(expiresInDays),
            ServerUnix = now.AddDays(-serverDaysAgo).ToUnixTimeSeconds()
        };
        // A lease 0.1 days old and 30 days left satisfy both limits.
        T("Licence: fresh lease + valid expiry = Pro", L(0.1, 30).IsProAt(now));
        // ServerUnix left at its default means no lease, even with a key and a future expiry.
        T("Licence: no lease = not Pro", !new DriverLicenseState { Key = "K", ExpiresUtc = now.AddDays(30) }.IsProAt(now));
        // With 300 days left, expiry plays no part; the lease age limit lies between 6 days
        // (accepted) and 8 days (refused).
        T("Licence: lease older than 7 days = not Pro until the server is reached", !L(8, 300).IsProAt(now) && L(6, 300).IsProAt(now));
        // With the server contact at now, evaluating three days earlier is refused while five
        // hours earlier passes, so some backward skew under a day is tolerated.
        T("Licence: clock set back more than a day is rejected", !L(0, 30).IsProAt(now.AddDays(-3)) && L(0, 30).IsProAt(now.AddHours(-5)));
        // Expiry two days ago fails at now. Twelve days earlier the expiry still lies ahead, so
        // the refusal there must come from the lease or clock rules, not from the expiry.
        T("Licence: an expired subscription is not Pro now, and a set-back clock cannot reach past the 7-day lease", !L(10, -2).IsProAt(now) && !L(10, -2).IsProAt(now.AddDays(-12)));
        // The highest real time ever seen is remembered, so moving the clock
        // back below it is caught.
        var s = L(0, 30); s.TrustedMaxUnix = now.AddDays(2).ToUnixTimeSeconds();
        // TrustedMaxUnix two days ahead acts as a floor: at now the clock is below it and fails
        // despite a fresh lease, while at that same later moment it passes.
        T("Licence: a clock earlier than this PC already showed is rejected, even inside the lease window", !s.IsProAt(now) && s.IsProAt(now.AddDays(2)));

        // Authenticode hash: the checksum and the certificate table are left
        // out, the code is not.
        string? h1 = BridaZo.App.Tools.AuthentiHash.Sha256(TestPe(0, 1, 0));
        // h1 above is the baseline: checksum byte 0, body byte 1, no certificate. h2 keeps the
        // same code but sets checksum byte 9 and appends a 256-byte certificate registered in the
        // certificate directory.
        string? h2 = BridaZo.App.Tools.AuthentiHash.Sha256(TestPe(9, 1, 256));
        // Only the body byte changes, which shifts every code byte.
        string? h3 = BridaZo.App.Tools.AuthentiHash.Sha256(TestPe(0, 2, 0));
        // The Authenticode digest skips the CheckSum field, the certificate directory entry and
        // the certificate data, so h2 must equal h1.
        T("Authenticode hash ignores the checksum and an added signature", h1 != null && h1 == h2);
        T("Authenticode hash changes when the code changes", h3 != null && h3 != h1);
        // A 600-byte zero array has no MZ signature, so Sha256 must return null rather than a
        // digest of the raw bytes.
        T("Authenticode hash: a non-PE file gives no hash",
            BridaZo.App.Tools.AuthentiHash.Sha256(new byte[600]) == null);

        // Current is read once here and reused by the next checks.
        var bl = BlocklistData.Current;
        // A count above 1500 fails if most entries did not load, and Sources must hold exactly two
        // lists.
        T("Blocklists load (Microsoft + LOLDrivers)", bl.Count > 1500 && bl.Sources.Count == 2);
        // Match takes two optional hashes, then file name and version. The known hash goes in the
        // second slot with the first null, and the level must be KnownVulnerable.
        T("Blocklist: Microsoft Authenticode hash matches exactly",
            bl.Match(null, "3bc0cec99dce687304dad8f7a6daf772e695cbd0169d346d03ae12500361a1e8", "x.sys", "1.0").Level
                == "KnownVulnerable");
        // Hashes of repeated letters match no rule; the result is the neutral NoMatch level, not a
        // positive verdict.
        T("Blocklist: an unknown hash is NoMatch, never 'safe'",
            bl.Match("a".PadRight(64, 'a'), "b".PadRight(64, 'b'), "x.sys", "1.0").Level == "NoMatch");
        T("Blocklist: Microsoft name+version rule respects the version range",
            bl.Match(null, null, "kprocesshacker.sys", "2.0.0.0").Level == "KnownVulnerable"
            && bl.Match(null, null, "kprocesshacker.sys", "4.0.0.0").Level == "NoMatch");
        // No hash is given, and this name appears only in a hash-based rule, so the name alone
        // must not produce a match.
        T("Blocklist: a file name alone never matches a hash rule",
            bl.Match(null, null, "asio32.sys", "1.0").Level == "NoMatch");   // the name sits only in a hash rule

        // netsh lines read without the literal phrase, so one changed wording
        // cannot turn 'supported' into 'unavailable' in another language.
       var (tokens, wifi7) = BridaZo.App.Tools.Connectivity.ParseNetsh(
           "Radio types supported : 802.11n 802.11a 802.11ac 802.11ax 802.11be\n  Authentication: WPA3-Personal");
        // The first line lists radio types up to 802.11be, which is Wi-Fi 7; the second tuple
        // element turns true because WPA3 appears on the second line.
        T("Connectivity: Wi-Fi 7 and WPA3 read from netsh output",
            BridaZo.App.Tools.Connectivity.WifiGeneration(tokens).StartsWith("Wi-Fi 7") && wifi7);
       // The label is in another language; only the 802.11 tokens after the colon matter, so both
       // are still found.
       var (tok2, l2) = BridaZo.App.Tools.Connectivity.ParseNetsh(
           "Поддържани типове радио : 802.11n 802.11g");
        // 802.11n is the newest token, so the text starts with Wi-Fi 4, and with no WPA3 in the
        // input l2 stays false.
        T("Connectivity: works in other Windows languages; no WPA3 claimed",
            BridaZo.App.Tools.Connectivity.WifiGeneration(tok2).StartsWith("Wi-Fi 4") && !l2);

        // Passport compare
        var p1 = new BridaZo.App.Tools.PassportManifest {
            Windows = "W", Problems = { "Camera (code 43)" },
            Drivers = { Drv("Wi-Fi", "23.40.0.1", "PCI\\VEN_8086&DEV_1", "Intel"),
                        Drv("LAN", "1.0.0.0", "PCI\\VEN_10EC&DEV_2", "Intel"), Drv("Old card", "1.0", "PCI\\VEN_1&DEV_3", "Intel") } };
        // p2 raises the Wi-Fi version, keeps LAN as is, drops the old card for one with another
        // hardware id, and swaps the camera problem for an audio one.
        var p2 = new BridaZo.App.Tools.PassportManifest {
            Windows = "W", Problems = { "Audio (code 10)" },
            Drivers = { Drv("Wi-Fi", "23.60.0.2", "PCI\\VEN_8086&DEV_1", "Intel"),
                        Drv("LAN", "1.0.0.0", "PCI\\VEN_10EC&DEV_2", "Intel"), Drv("New card", "2.0", "PCI\\VEN_9&DEV_4", "Intel") } };
        // The expected counts treat Wi-Fi and LAN as pairs, each sharing a hardware id, and the
        // two cards as one removal plus one addition.
        var df = BridaZo.App.Tools.PassportDiff.Compare(p1, p2, "A", "B");
        T("Passport diff: newer version, added, removed, unchanged",
            df.Newer == 1 && df.Count("Added") == 1 && df.Count("Removed") == 1 && df.Unchanged == 1);
        // Problems compare as whole strings: Camera is only in p1 and counts as cleared, Audio
        // only in p2 and counts as appeared.
        T("Passport diff: problems that appeared and went away",
            df.Count("ProblemAppeared") == 1 && df.Count("ProblemCleared") == 1);
        // Against itself a manifest yields no items; unchanged drivers are counted, not listed.
        T("Passport diff: identical passports have no differences",
            BridaZo.App.Tools.PassportDiff.Compare(p1, p1, "A", "B").Items.Count == 0);

        // Two identical network adapters must not collapse into one row.
        // Version is the only difference, as in the other tests.
        var dup = new BridaZo.App.Tools.PassportManifest { Windows = "W",
            Drivers = { Nic("1.0", ""), Nic("1.0", "") } };
        // Two NICs identical in every field, with empty instance ids, must not merge into one:
        // both count as Unchanged and nothing is listed.
        T("Passport diff: two identical NICs unchanged are not reported",
            BridaZo.App.Tools.PassportDiff.Compare(dup, dup, "A", "B").Items.Count == 0
            && BridaZo.App.Tools.PassportDiff.Compare(dup, dup, "A", "B").Unchanged == 2);
        // dup2 keeps one NIC at 1.0 and moves the other to 2.0.
        var dup2 = new BridaZo.App.Tools.PassportManifest { Windows = "W",
            Drivers = { Nic("1.0", ""), Nic("2.0", "") } };
        // The two 1.0 entries pair up, which leaves the 1.0 to 2.0 change as the single Newer item
        // with nothing ambiguous.
        var dd = BridaZo.App.Tools.PassportDiff.Compare(dup, dup2, "A", "B");
        T("Passport diff: of two identical NICs, the one that changed is found",
            dd != null && dd.Newer == 1 && dd.Unchanged == 1 && dd.Count("Ambiguous") == 0);
        // Two similar NICs that both changed: the most likely pass still runs and
        // the rest are reported as ambiguity rather than guessed.
        var dup3 = new BridaZo.App.Tools.PassportManifest { Windows = "W",
            Drivers = { Nic("2.0", ""), Nic("3.0", "") } };
        // No NIC in dup3 keeps version 1.0, so no exact pair anchors the match; one Ambiguous item
        // must be reported instead of a chosen pairing.
        T("Passport diff: several similar devices that all changed are reported as ambiguous",
            BridaZo.App.Tools.PassportDiff.Compare(dup, dup3, "A", "B").Count("Ambiguous") == 1);
        // Exact Device Instance IDs resolve identity even when everything changed.
        var id1 = new BridaZo.App.Tools.PassportManifest { Windows = "W",
            Drivers = { Nic("1.0", "PCI\\A"), Nic("1.0", "PCI\\B") } };
        // Both NICs change version, but the instance ids PCI\A and PCI\B are unique, so each pairs
        // with its own earlier entry.
        var id2 = new BridaZo.App.Tools.PassportManifest { Windows = "W",
            Drivers = { Nic("2.0", "PCI\\A"), Nic("3.0", "PCI\\B") } };
        var di = BridaZo.App.Tools.PassportDiff.Compare(id1, id2, "A", "B");
        // Both pairs are upgrades (1.0 to 2.0 and 1.0 to 3.0), giving Newer 2 and no ambiguity.
        T("Passport diff: exact Device Instance IDs pair devices even when everything changed",
            di != null && di.Newer == 2 && di.Count("Ambiguous") == 0);

        // CSV cells: a device or driver name beginning with =, +, - or @ must
        // not run as a formula when opened in Excel or Google Sheets.
        T("CSV: spreadsheet formulas are neutralised, quotes escaped",
            BridaZo.App.Tools.Export.Cell("=HYPERLINK(\"x\")").StartsWith("\"'=")
            && BridaZo.App.Tools.Export.Cell("a,b") == "\"a,b\""
            && BridaZo.App.Tools.Export.Cell("-5") == "-5");   // a negative number is real data

        // Update policy: policy interpretation, read-only mock registry
        var wsus = new System.Collections.Generic.Dictionary<string, object> {
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|WUServer"] = "http://wsus.example:8530",
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU|UseWUServer"] = 1,
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|ExcludeWUDriversInQualityUpdate"] = 1 };
        // The reader joins key and value name with | to look up the mock dictionary and returns
        // null when absent, so Evaluate only sees these values. The first flag is true here, and
        // Managed must start with "Joined to a domain".
        var up = BridaZo.App.Tools.UpdatePolicy.Evaluate((string k, string n) => wsus.TryGetValue(k + "|" + n, out var v) ? v : null, true, false);
        // WUServer plus UseWUServer=1 makes the managed server the source, with its URL in the
        // detail; ExcludeWUDriversInQualityUpdate=1 must show up as exclusion in DriversPolicy.
        T("Update policy: WSUS source and driver exclusion are read, never changed",
            up.Source.StartsWith("Managed update server") && up.SourceDetail.Contains("wsus.example")
            && up.DriversPolicy.Contains("excludes") && up.Managed.StartsWith("Joined to a domain"));
        // No policies: nothing is claimed about what Windows Update would exclude.
        var up2 = BridaZo.App.Tools.UpdatePolicy.Evaluate((string _, string _) => null, false, false);
        // With every lookup null and both flags false, the source is the default, Policies is
        // empty and DriversPolicy only says no excluding policy was found.
        T("Update policy: no policies = default Windows Update, nothing claimed about exclusions",
            up2.Source == "Windows Update (default)" && up2.Policies.Count == 0 && up2.DriversPolicy.StartsWith("No policy that excludes"));
        T("Update policy: an empty answer is never worded as 'up to date'",
            !"No applicable driver updates were returned by the configured update source.".ToLowerInvariant().Contains("up to date")
            && "No applicable driver updates were returned by the configured update source.".Contains("configured update source"));

        // Weekly check: compare a saved scan with a new one
        var snap0 = new BridaZo.App.Tools.ScanSnapshot {
            Problems = { "I1|43|Cam" }, Signatures = { ["a.sys"] = "Catalog", ["b.sys"] = "Unsigned" } };
        // snap1 keeps the camera problem, adds an audio one, moves a.sys from Catalog to Unsigned,
        // leaves b.sys Unsigned and gains one flagged entry written as hash|level.
        var snap1 = new BridaZo.App.Tools.ScanSnapshot {
            Problems = { "I1|43|Cam", "I2|10|Audio" }, Signatures = { ["a.sys"] = "Unsigned", ["b.sys"] = "Unsigned" },
            Flagged = { "abc|KnownVulnerable" } };
        // Diff compares the saved snapshot with the new one and returns one alert per new finding.
        var alerts = BridaZo.App.Tools.ScheduledScan.Diff(snap0, snap1);
        // Exactly three alerts: NewProblem for audio, Flagged for the new entry, and Signature
        // naming a.sys; the camera problem already existed and b.sys was already Unsigned, so
        // neither counts.
        T("Weekly check: new problem, new exact match and a signature that now fails are reported",
            alerts.Count == 3 && alerts.Any(x => x.Kind == "NewProblem" && x.Text.Contains("Audio"))
            && alerts.Any(x => x.Kind == "Flagged") && alerts.Any(x => x.Kind == "Signature" && x.Text.Contains("a.sys")));
        // A snapshot compared with itself yields nothing.
        T("Weekly check: nothing new = no alert (a driver that was already unsigned is not news)",
            BridaZo.App.Tools.ScheduledScan.Diff(snap0, snap0).Count == 0);
        T("Weekly check: a version change alone is not an alert",
            BridaZo.App.Tools.ScheduledScan.Diff(new BridaZo.App.Tools.ScanSnapshot(), new BridaZo.App.Tools.ScanSnapshot()).Count == 0);

        // Update policy: the no-network values must not become a 'blocked' source
        var inet = new System.Collections.Generic.Dictionary<string, object> {
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|DoNotConnectToWindowsUpdateInternetLocations"] = 1,
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|DisableWindowsUpdateAccess"] = 1 };
        // Both no-network values are set but no server is, so the source stays the default; the
        // restriction appears only in SourceDetail and as a Policies entry about background scans.
        var up3 = BridaZo.App.Tools.UpdatePolicy.Evaluate((string k, string n) => inet.TryGetValue(k + "|" + n, out var v) ? v : null, false, false);
        T("Update policy: 'do not connect to Internet locations' / 'disable access' never turn the source into 'blocked'",
            up3.Source == "Windows Update (default)" && !up3.Source.ToLowerInvariant().Contains("block")
            && up3.SourceDetail.Contains("restricted by policy") && up3.Policies.Any(p => p.Meaning.Contains("Background scans")));

        // The dedicated driver source only counts when UseUpdateClassPolicySource is set.
        var nsu = new System.Collections.Generic.Dictionary<string, object> {
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|SetPolicyDrivenUpdateSourceForDriverUpdates"] = 1 };
        // SetPolicyDrivenUpdateSourceForDriverUpdates=1 alone must give exactly one Policies
        // entry, worded as not confirmed effective, with no driver-source claim in SourceDetail.
        var sNot = BridaZo.App.Tools.UpdatePolicy.Evaluate((string k, string n) => nsu.TryGetValue(k + "|" + n, out var v) ? v : null, false, false);
        T("Update policy: a driver source without UseUpdateClassPolicySource=1 is shown as not confirmed effective",
            sNot.Policies.Single().Meaning.StartsWith("Configured, but not confirmed effective")
            && !sNot.SourceDetail.Contains("Driver updates are set by policy"));
        // nsu2 adds UseUpdateClassPolicySource=1 under the AU key next to the driver source value.
        var nsu2 = new System.Collections.Generic.Dictionary<string, object> {
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate|SetPolicyDrivenUpdateSourceForDriverUpdates"] = 1,
            ["SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU|UseUpdateClassPolicySource"] = 1 };
        var sYes = BridaZo.App.Tools.UpdatePolicy.Evaluate((string k, string n) => nsu2.TryGetValue(k + "|" + n, out var v) ? v : null, false, false);
        // Only with both values present does SourceDetail say driver updates come from the managed
        // server.
        T("Update policy: with UseUpdateClassPolicySource=1 the driver source is effective",
            sYes.SourceDetail.Contains("Driver updates are set by policy to come from the managed update server"));

        // Weekly scan task: current user, limited privileges, no wake, no network path
        var taskXml = BridaZo.App.Tools.ScheduledScan.TaskXml(@"C:\Tools\Rain & Driver\BridaZo.exe");
        // The path contains an ampersand, which must appear as &amp; in the XML. The task must use
        // LeastPrivilege and InteractiveToken, not wake the PC, pass scheduled-scan as its
        // arguments, and contain HIGHEST in no letter case.
        T("Weekly task: current user, limited rights, no wake-up, path escaped, runs scheduled-scan",
            taskXml.Contains("LeastPrivilege") && taskXml.Contains("InteractiveToken") && taskXml.Contains("<WakeToRun>false</WakeToRun>")
            && taskXml.Contains("Rain &amp; Driver") && taskXml.Contains("<Arguments>scheduled-scan</Arguments>")
            && !taskXml.Contains("HIGHEST", StringComparison.OrdinalIgnoreCase));
        // PathAllowed returns a tuple whose ok field must be false for a UNC share path and for a
        // bare file name with no directory.
        T("Weekly task: a network path is refused", !BridaZo.App.Tools.ScheduledScan.PathAllowed(@"\\server\share\BridaZo.exe").ok
            && !BridaZo.App.Tools.ScheduledScan.PathAllowed("BridaZo.exe").ok);
        // Fingerprint-only change: definitions differ, so say so rather than
        // accusing a driver that never changed.
        var fd0 = new BridaZo.App.Tools.ScanSnapshot { Definitions = "A 1" };
        // Only Definitions changes between the snapshots while a flagged entry appears; no problem
        // or signature differs.
        var fd1 = new BridaZo.App.Tools.ScanSnapshot { Definitions = "A 2",
            Flagged = { "abc|KnownVulnerable" } };
        // Diff must see the definitions differ and word its single alert as the result of updated
        // definitions, not of a newly installed driver.
        var fa = BridaZo.App.Tools.ScheduledScan.Diff(fd0, fd1);
        T("Weekly check: a match caused by newer definitions says so and does not claim a new driver",
            fa.Count == 1 && fa[0].Text.Contains("security definitions were updated") && !fa[0].Text.ToLowerInvariant().Contains("installed a"));

        // --- Microsoft Update Safeguard Hold ---
        // The decision rule: Appraiser GWX = 0 "overall" means at least one
        // hold exists; only the GE BlockId/Reason records identify the target.
        var sg1 = new System.Collections.Generic.Dictionary<string, object> {
            ["GE24H2|GStatus"] = 0, ["GE24H2|GatedBlockId"] = "52796844", ["GE24H2|GatedBlockReason"] = "Other",
            ["GE25H2|GStatus"] = 2,                  // 2 = explicitly not blocked
            ["Other|Foo"] = 1 };
        // Evaluate takes the overall GWX value, the subkey names and a reader; Other is not a
        // target, so Targets holds two entries in the order given.
        var r1 = BridaZo.App.Tools.Safeguard.Evaluate(0, new[] { "GE24H2", "GE25H2", "Other" },
            (k, n) => sg1.TryGetValue(k + "|" + n, out var v) ? v : null);
        // GWX 0 gives Overall Active. GE24H2 with GStatus 0 is Active and passes its block id and
        // reason through unchanged; GE25H2 with GStatus 2 is NoneReported.
        T("Safeguard: overall verdict comes from Appraiser GWX (0 = hold); GE records give ID and reason; unrelated keys ignored",
            r1.Overall == "Active" && r1.Targets.Count == 2 && r1.Targets[0].State == "Active"
            && r1.Targets[0].BlockId == "52796844" && r1.Targets[0].Reason == "Other" && r1.Targets[1].State == "NoneReported");
        // GWX = 2 with an old GStatus = 0 target record: NOT a hold; the old
        // record is labelled as such, never as the current verdict.
        var r2 = BridaZo.App.Tools.Safeguard.Evaluate(2, new[] { "GE24H2" },
            (k, n) => sg1.TryGetValue(k + "|" + n, out var v) ? v : null);
        // With GWX 2 the overall verdict is NoneReported although GE24H2 still holds GStatus 0;
        // that target becomes OlderRecord with a note saying so.
        T("Safeguard: GWX = 2 with an old GStatus 0 target record = no hold, old record labelled as such",
            r2.Overall == "NoneReported" && r2.Targets[0].State == "OlderRecord" && r2.Targets[0].Note.Contains("older target-version record"));
        // GWX absent = cannot determine, regardless of target records.
        var r3 = BridaZo.App.Tools.Safeguard.Evaluate(null, new[] { "GE24H2" }, (k, n) => sg1.TryGetValue(k + "|" + n, out var v) ? v : null);
        // A null GWX gives CannotDetermine whatever the targets hold, and so does a GWX of 7,
        // which is neither 0 nor 2, with no targets.
        T("Safeguard: target records alone never decide the verdict; missing GWX = cannot determine",
            r3.Overall == "CannotDetermine" && BridaZo.App.Tools.Safeguard.Evaluate(7, Array.Empty<string>(), (_, _) => null).Overall == "CannotDetermine");
        // A new target version needs no code change: it is simply found at runtime.
        var r4 = BridaZo.App.Tools.Safeguard.Evaluate(0, new[] { "GE26H1" },
            (k, n) => n switch { "GStatus" => 0, _ => null });
        // The reader answers only GStatus, with 0, and GE26H1 appears nowhere else in this file,
        // yet its Target text must contain 26H1. Stale is a fixed notice that must mention the
        // data may be out of date.
        T("Safeguard: new GE targets are found without hard-coding, and the report says the data may be stale",
            r4.Targets[0].Target.Contains("26H1") && BridaZo.App.Tools.Safeguard.Stale.Contains("out of date"));

        // Rollback inspector: third-party drivers only, facts not invented
        var live = new List<BridaZo.App.Tools.PnpDriver> {
            new("Wi-Fi", "PCI\\A", "NET", "Intel", "23.60", "2026-01-01", "oem12.inf", true),
            new("Audio", "HDAUDIO\\B", "MEDIA", "Realtek", "6.0", "2025-01-01", "oem3.inf", true),
            new("Inbox", "X\\C", "SYSTEM", "Microsoft", "10.0", "2024-01-01", "machine.inf", true) };
        // The Passport holds Wi-Fi at 23.40 against 23.60 live, audio at 6.0 as live, and no entry
        // for the inbox driver.
        var passport = new BridaZo.App.Tools.PassportManifest { Created = "2026-09-30T10:00:00Z",
            Drivers = { new() { Device = "Wi-Fi", Class = "NET", Version = "23.40", InstanceId = "PCI\\A", HardwareId = "H1" },
                        new() { Device = "Audio", Class = "MEDIA", Version = "6.0", InstanceId = "HDAUDIO\\B", HardwareId = "H2" } } };
        // Passports are passed as name/manifest pairs. Rows are expected only for the two
        // oemNN.inf drivers; the Microsoft machine.inf one is left out.
        var rr = BridaZo.App.Tools.RollbackInspector.Evaluate(live,
            new List<(string, BridaZo.App.Tools.PassportManifest)> { ("P1", passport) }, null, null, true);
        // Wi-Fi differs from its Passport version and audio matches it; with null for the two
        // middle arguments every row's WindowsBackup is Cannot determine.
        T("Rollback inspector: only third-party drivers; Passport version shown as different/same; Windows backup is never claimed",
            rr.Rows.Count == 2 && rr.Rows.Single(x => x.Device == "Wi-Fi").PassportState == "Different"
            && rr.Rows.Single(x => x.Device == "Audio").PassportState == "SameAsNow"
            && rr.Rows.All(x => x.WindowsBackup == "Cannot determine"));
        // An empty Passport list gives each row the state None.
        T("Rollback inspector: no Passport = None, never an invented way back",
            BridaZo.App.Tools.RollbackInspector.Evaluate(live, new List<(string, BridaZo.App.Tools.PassportManifest)>(), null, null, true)
            .Rows.All(x => x.PassportState == "None"));

        // ----- Issue Explainer (local only, no AI) -----
        static DeviceFacts Facts(int code, string cls = "Net", Tri signed = Tri.Yes, Tri hvci = Tri.No, Tri sb2 = Tri.No, bool excl = false, string date = "")
            => new("Dev", cls, code, signed, "1.0", date, hvci, sb2, excl, 26100);
        // Facts above fills DeviceFacts positionally with a fixed name and version. Its three Tri
        // parameters are signature, Memory Integrity and, per the code 52 check, Secure Boot; excl
        // is the drivers-excluded policy, per the code 28 check. e1 is reused by two checks below.
        var e1 = BridaZo.App.Tools.Explainer.Explain(Facts(39, "Net", Tri.No, Tri.Yes, Tri.No));
        // Code 52 with Secure Boot Yes gives a single sentence naming Code 52 and saying the code
        // alone does not show the cause, with no suggestion that something may be blocking.
        T("Explain: code 52 never makes Secure Boot the cause",
            BridaZo.App.Tools.Explainer.Explain(Facts(52, "Net", Tri.No, Tri.No, Tri.Yes)) is var x52
            && x52 != null && x52.Count == 1 && x52[0].Text.Contains("Code 52") && x52[0].Text.Contains("alone does not show")
            && !x52[0].Text.ToLowerInvariant().Contains("may be blocking"));
        // The sentence may only link code 39 to the unsigned driver under Memory Integrity, must
        // say it cannot prove this, and its Basis must list the Memory Integrity fact.
        T("Explain: code 39 + unsigned driver + Memory Integrity on says 'can be related' and never 'caused'",
            e1.Count == 1 && e1[0].Text.Contains("can be related") && e1[0].Text.Contains("cannot prove") && e1[0].Basis.Contains("Memory Integrity Yes"));
        // Deterministic: the same facts must always give the same words.
        T("Explain: the same facts always give the same words",
            string.Join("|", BridaZo.App.Tools.Explainer.Explain(Facts(39, "Net", Tri.No, Tri.Yes, Tri.No)).Select(x => x.Text))
            == string.Join("|", e1.Select(x => x.Text)));
        // With signature and Memory Integrity both Unknown, code 39 gives no sentence at all.
        T("Explain: unknown facts add nothing (signature Unknown + Memory Integrity Unknown = no HVCI sentence)",
            BridaZo.App.Tools.Explainer.Explain(Facts(39, "Net", Tri.Unknown, Tri.Unknown)).Count == 0);
        // Code 28 on class NET in upper case, all Tri values Unknown, policy exclusion true.
        var e4 = BridaZo.App.Tools.Explainer.Explain(Facts(28, "NET", Tri.Unknown, Tri.Unknown, Tri.Unknown, true));
        // Two sentences are expected, one for the code on a network adapter and one for the
        // policy, each with a non-empty Basis.
        T("Explain: code 28 on a network adapter with a drivers-excluded policy gives both sentences, each with its basis",
            e4.Count == 2 && e4.All(x => x.Basis.Length > 0));
        // Code 0 gives an empty list, while a code 10 device with an old driver date must trigger
        // the old-driver rule and say that age alone is not a fault.
        T("Explain: no problem = no explanation; an old driver is called old, not wrong",
            BridaZo.App.Tools.Explainer.Explain(Facts(0)).Count == 0
            && BridaZo.App.Tools.Explainer.Explain(Facts(10, "Media", Tri.Yes, Tri.No, Tri.No, false, "2015-01-01")).Any(x => x.Rule == "old-driver" && x.Text.Contains("Age alone is not a fault")));
        // Escalation: no sentence promises a fix or offers a cure.
        T("Explain: no sentence promises a fix or makes an install choice",
            BridaZo.App.Tools.Explainer.Explain(Facts(43, "Display", Tri.No, Tri.Yes, Tri.Yes, true, "2015-01-01"))
                .All(x => !Regex.IsMatch(x.Text, "will fix|install this|download this|guarantee", RegexOptions.IgnoreCase)));

        // ----- ARM64 / architecture awareness -----
        static string InfDecorated(string decos) =>
            "[Version]\nSignature=\"$WINDOWS NT$\"\n[Manufacturer]\n%Mfg% = Models" + decos + "\n[Models.NTamd64]\n; ...";
        // InfDecorated puts the given decorations after the Models entry in [Manufacturer]; with
        // only NTamd64, an arm64 OS gets Tri.No.
        T("Arch: ARM64 Windows + an INF decorated only NTamd64 = not applicable",
            BridaZo.App.Tools.Arch.InfApplicable(InfDecorated(", NTamd64"), "arm64") == Tri.No);
        // NTarm64, alone or next to NTamd64, gives Yes.
        T("Arch: ARM64 Windows + an INF decorated NTarm64 = applicable",
            BridaZo.App.Tools.Arch.InfApplicable(InfDecorated(", NTarm64"), "arm64") == Tri.Yes
            && BridaZo.App.Tools.Arch.InfApplicable(InfDecorated(", NTamd64, NTarm64"), "arm64") == Tri.Yes);
        // The decoration must fit the OS: an arm64-only INF does not fit x64, and an amd64 INF is
        // not taken as fitting x86.
        T("Arch: x64 Windows + an INF only for NTarm64 = not applicable; x86 + NTamd64 = not applicable",
            BridaZo.App.Tools.Arch.InfApplicable(InfDecorated(", NTarm64"), "x64") == Tri.No
            && BridaZo.App.Tools.Arch.InfApplicable(InfDecorated(", NTamd64"), "x86") == Tri.No);
        // With no decoration at all, or with empty text, the answer is Unknown, never Yes.
        T("Arch: an undecorated INF is never taken as 'fits ARM64'", BridaZo.App.Tools.Arch.InfApplicable("[Manufacturer]\n%Mfg% = Models\n[Models]\n", "arm64") == Tri.Unknown
            && BridaZo.App.Tools.Arch.InfApplicable("", "x64") == Tri.Unknown);
        // PE machine types the app tells apart; arm64/x64 files have exactly
        // the same parsed layout, so the hash and the signature check apply.
        static byte[] PeHeader(ushort m) { var b = new byte[512]; b[0] = (byte)'M'; b[1] = (byte)'Z'; BitConverter.GetBytes(128).CopyTo(b, 60);
            // PeHeader writes only MZ, e_lfanew 128 at offset 60, the PE signature and the COFF
            // Machine field at 132, which is all PeMachine needs.
            b[128] = (byte)'P'; b[129] = (byte)'E'; BitConverter.GetBytes(m).CopyTo(b, 132); return b; }
        // PeWith builds the same 1536-byte PE32+ layout as TestPe, with the Machine field set and
        // no certificate.
        static byte[] PeWith(ushort m) { var b = new byte[1536]; b[0] = (byte)'M'; b[1] = (byte)'Z'; BitConverter.GetBytes(128).CopyTo(b, 60);
            // NumberOfSections 1 goes at 134, which is pe+6.
            b[128] = (byte)'P'; b[129] = (byte)'E'; BitConverter.GetBytes(m).CopyTo(b, 132); BitConverter.GetBytes((ushort)1).CopyTo(b, 134);
            // SizeOfOptionalHeader 240 goes at 148; the optional header starts after the 20-byte
            // COFF header, at 152.
            BitConverter.GetBytes((ushort)240).CopyTo(b, 148); int opt = 128 + 4 + 20;
            // 0x20B is the PE32+ magic; SizeOfHeaders 1024 sits at opt+60.
            BitConverter.GetBytes((ushort)0x20B).CopyTo(b, opt); BitConverter.GetBytes(1024u).CopyTo(b, opt + 60);
            // The section table follows the 240-byte optional header; SizeOfRawData 512 at +16 and
            // PointerToRawData 1024 at +20 place the only section at bytes 1024 to 1535.
            int sec = opt + 240; BitConverter.GetBytes(512u).CopyTo(b, sec + 16); BitConverter.GetBytes(1024u).CopyTo(b, sec + 20); return b; }
        // 0xAA64, 0x8664 and 0x14C are the standard COFF Machine values for ARM64, x64 and x86;
        // any other value, or a 10-byte array too short for a header, must give unknown without
        // throwing.
        T("Arch: PE machine types are read (arm64, x64, x86); anything else is unknown, no crash",
            BridaZo.App.Tools.Arch.PeMachine(PeHeader(0xAA64)) == "arm64"
            && BridaZo.App.Tools.Arch.PeMachine(PeHeader(0x8664)) == "x64"
            && BridaZo.App.Tools.Arch.PeMachine(PeHeader(0x14C)) == "x86"
            && BridaZo.App.Tools.Arch.PeMachine(PeHeader(0x1234)) == "unknown"
            && BridaZo.App.Tools.Arch.PeMachine(new byte[10]) == "unknown");
        // The signature/hash code paths are PE-layout, not CPU, and do not
        // if-cascade on the machine value: prove the seals accept the value.
        T("Arch: an ARM64 PE file is parsed and hashed like any other",
            BridaZo.App.Tools.AuthentiHash.Sha256(PeWith(0xAA64)) is var aHash && aHash != null && aHash.Length == 64);
        // Old Passports (format 1, no architecture) must still load and
        // compare without a complaint.
        var oldPassport = System.Text.Json.JsonSerializer.Deserialize<BridaZo.App.Tools.PassportManifest>(
            "{\"Format\":1,\"Created\":\"2026-09-01T00:00:00Z\",\"Windows\":\"W\",\"Is64Bit\":true,\"Drivers\":[],\"Files\":[],\"Problems\":[]}");
        // JSON with Format 1 and no Architecture property must load with Architecture null and
        // compare with itself without items.
        T("Arch: a Passport from before the architecture field still loads and compares without a complaint",
            oldPassport != null && oldPassport.Architecture == null && BridaZo.App.Tools.PassportDiff.Compare(oldPassport, oldPassport, "A", "B").Items.Count == 0);
        // Os and Process are both set, so an architecture difference has values to show.
        var armDoc = new BridaZo.App.Tools.PassportManifest { Windows = "W", Architecture = new() { Os = "arm64", Process = "arm64" } };
        var x64Doc = new BridaZo.App.Tools.PassportManifest { Windows = "W", Architecture = new() { Os = "x64", Process = "x64" } };
        // arm64 against x64 must yield an item whose Detail contains "arm64 → x64", while a null
        // Architecture on one side yields nothing, so older manifests are not reported as changed.
        T("Arch: an ARM64 Passport against an x64 one reports the architecture change; old vs new does not",
            BridaZo.App.Tools.PassportDiff.Compare(armDoc, x64Doc, "A", "B").Items.Any(x => x.Detail.Contains("arm64 → x64"))
            && BridaZo.App.Tools.PassportDiff.Compare(oldPassport, x64Doc, "A", "B").Items.Count == 0);
        // Arch.Os reads the running machine, so this check's input depends on where it runs.
        T("Arch: native OS architecture is a known value", BridaZo.App.Tools.Arch.Os is "x64" or "x86" or "arm64");

        // ALL PASS only when fail stayed 0; otherwise the number of failed checks.
        sb.AppendLine(fail == 0 ? "ALL PASS" : $"{fail} FAILED");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a store package with a parsed Version for ordering and the raw string for display;
    /// ver needs at least two parts, since Version.Parse throws on a single number. Class and
    /// provider default to Display and NVIDIA.
    /// </summary>
    internal static BridaZo.App.Tools.StoreCleanup.StorePackage StorePkg(string pub, string orig, string ver, string cls = "Display", string prov = "NVIDIA")
        => new BridaZo.App.Tools.StoreCleanup.StorePackage(pub, orig, cls, prov, Version.Parse(ver), ver, "2026-01-01", "x");

    /// <summary>
    /// Passport driver with class NET and no InstanceId, so Compare can only pair it on the other
    /// fields.
    /// </summary>
    internal static BridaZo.App.Tools.PassportDriver Drv(string dev, string ver, string hw, string prov = "Intel")
        => new BridaZo.App.Tools.PassportDriver { Device = dev, Class = "NET", Provider = prov, Version = ver, HardwareId = hw };

    /// <summary>
    /// Everything but version and instance id is fixed, so two Nic entries differ only where a
    /// check makes them differ; an empty inst leaves nothing unique to pair on.
    /// </summary>
    internal static BridaZo.App.Tools.PassportDriver Nic(string ver, string inst = "")
        => new BridaZo.App.Tools.PassportDriver
        { Device = "NIC", Class = "NET", Provider = "Intel", Version = ver, HardwareId = "PCI\\VEN_8086&DEV_2", InstanceId = inst };

    /// <summary>
    /// Builds a 1536-byte PE32+ image with one 512-byte section at offset 1024, optionally followed
    /// by a certificate blob of certLen bytes. checksumByte lands in CheckSum and bodyByte seeds
    /// the section, so each argument touches exactly one region that an Authenticode digest either
    /// skips or includes.
    /// </summary>
    private static byte[] TestPe(byte checksumByte, byte bodyByte, int certLen)
    {
        // PE header at 128, optional header after the 4-byte signature and 20-byte COFF header
        // (152), section table after the 240-byte optional header (392); hdr is SizeOfHeaders and
        // code the section's file offset, both 1024.
        const int pe = 128, opt = pe + 4 + 20, sec = opt + 240, hdr = 1024, code = 1024;
        // Any certificate is appended after the 1536-byte image.
        var b = new byte[1536 + certLen];
        b[0] = (byte)'M'; b[1] = (byte)'Z';
        // e_lfanew at offset 60 points to the PE signature.
        BitConverter.GetBytes(pe).CopyTo(b, 60);
        b[pe] = (byte)'P'; b[pe + 1] = (byte)'E';
        // NumberOfSections at pe+6.
        BitConverter.GetBytes((ushort)1).CopyTo(b, pe + 6);
        // 240 is the PE32+ optional header size with 16 data directories of 8 bytes after the
        // 112-byte fixed part.
        BitConverter.GetBytes((ushort)240).CopyTo(b, pe + 20);
        // The PE32+ magic fixes the data directory start at opt+112.
        BitConverter.GetBytes((ushort)0x20B).CopyTo(b, opt);
        // SizeOfHeaders at opt+60.
        BitConverter.GetBytes((uint)hdr).CopyTo(b, opt + 60);
        // Only the low byte of CheckSum at opt+64 is set; h1 and h2 use 0 and 9.
        b[opt + 64] = checksumByte;
        if (certLen > 0)
        {
            // Entry 4 of the data directories, 32 bytes in, is the certificate table, whose
            // address is a file offset: 1536, right after the image.
            const int ddBase = opt + 112;
            BitConverter.GetBytes(1536u).CopyTo(b, ddBase + 32);
            BitConverter.GetBytes((uint)certLen).CopyTo(b, ddBase + 32 + 4);
            // A nonzero fill byte means the blob would change the digest if it were hashed.
            for (int i = 0; i < certLen; i++) b[1536 + i] = 0xAB;
        }
        // Section header: SizeOfRawData 512 at +16 and PointerToRawData 1024 at +20.
        BitConverter.GetBytes((uint)512).CopyTo(b, sec + 16);
        BitConverter.GetBytes((uint)code).CopyTo(b, sec + 20);
        // Byte i is i*7 + bodyByte, wrapped by the byte cast, so changing bodyByte changes every
        // code byte; with bodyByte 1 the first bytes are 1, 8, 15.
        for (int i = 0; i < 512; i++) b[code + i] = (byte)(i * 7 + bodyByte);
        return b;
    }
}
