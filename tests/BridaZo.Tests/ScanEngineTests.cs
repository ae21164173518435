/*
 * Tests ScanEngine.Run with real and fake IScanner instances. The engine runs only the scanners
 * that apply to the machine and checks each finding's knowledge id against KnowledgeBase.Default.
 * A scanner's exception becomes one failure line, and the findings it yielded first are kept.
 * Cancellation propagates instead. RecommendedByDefault stays ticked only for a safe, unblocked
 * finding on a machine not set to advise only.
 */
using RainCleaner.Core;
using RainCleaner.Core.Knowledge;
using RainCleaner.Core.Scanning;
using RainCleaner.Core.Scanning.Scanners;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class ScanEngineTests
{
    private static readonly MachineProfile Laptop = new(MachineKind.Laptop, 8L << 30);

    /// <summary>
    /// Returns whatever findings it was given; setting Applies to false lets a test have the engine
    /// skip it.
    /// </summary>
    private sealed record Fake(string Name, IEnumerable<ScanFinding> Findings, bool Applies = true) : IScanner
    {
        public bool AppliesTo(MachineProfile machine) => Applies;
        public IEnumerable<ScanFinding> Scan(ScanContext context) => Findings;
    }

    /// <summary>
    /// Builds a finding with one target as large as the finding itself; it defaults to safe and
    /// unblocked.
    /// </summary>
    private static ScanFinding F(string id, long bytes, bool recommended = false, RiskLevel risk = RiskLevel.Safe, string? blocker = null) => new()
    {
        KnowledgeId = id, Action = ActionKind.DeleteFiles, Bytes = bytes, RecommendedByDefault = recommended,
        Risk = risk, Blocker = blocker, Evidence = EvidenceTag.Measured, Notice = "n", Targets = [new("x", bytes, false)],
    };

    /// <summary>
    /// An iterator: the first finding comes out, and the exception is thrown on the next step. The
    /// failure therefore happens mid-enumeration, after something was already found.
    /// </summary>
    private static IEnumerable<ScanFinding> Then(ScanFinding first, Exception ex)
    {
        yield return first;
        throw ex;
    }

    private static ScanReport Run(MachineProfile machine, params IScanner[] scanners) =>
        new ScanEngine(scanners, KnowledgeBase.Default).Run(machine);

    [Fact]
    public void UserTempScanner_reports_the_temp_files_older_than_a_day()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var before = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            var old = DateTime.Now.AddDays(-2);
            File.WriteAllBytes(Path.Combine(dir, "a.tmp"), new byte[100]);
            File.WriteAllBytes(Path.Combine(dir, "fresh.tmp"), new byte[1000]);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "b.tmp"), new byte[30]);
            // Only a.tmp (100 bytes) and the sub folder are two days old. The folder's age brings
            // in b.tmp (30 bytes), so the expected total is 130 bytes in 2 items; fresh.tmp keeps
            // its new time.
            File.SetLastWriteTime(Path.Combine(dir, "a.tmp"), old);
            Directory.SetLastWriteTime(Path.Combine(dir, "sub"), old);
            // TMPDIR points at the test folder and is restored in finally.
            Environment.SetEnvironmentVariable("TMPDIR", dir);

            var report = Run(Laptop, new UserTempScanner());

            var finding = Assert.Single(report.Findings);
            Assert.Equal(("temp.user", 130L, 2, true), (finding.KnowledgeId, finding.Bytes, finding.ItemCount, finding.RecommendedByDefault));
            Assert.Equal(["a.tmp", "sub"], finding.Targets.Select(t => Path.GetFileName(t.Path)).Order());
            Assert.Empty(report.Failures);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", before);
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData("", false)]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", true)]
    [InlineData(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", true)]
    public void A_reboot_that_windows_keeps_pending_blocks_the_update_cache(string key, bool pending)
    {
        var machine = new StandInMachine();
        // Appends the key in .reg syntax with CRLF line ends; either key alone must count as a
        // pending reboot, and the empty case appends nothing.
        if (key.Length > 0) File.AppendAllText(Path.Combine(machine.Folder, "registry.reg"), $"\r\n[HKEY_LOCAL_MACHINE\\{key}]\r\n\"x\"=dword:00000001\r\n");
        machine.Enter();
        try { Assert.Equal(pending, WindowsUpdateCacheScanner.PendingReboot()); }
        finally { StandInMachine.Leave(); }
    }

    [Fact]
    public void A_failing_scanner_costs_one_line_and_keeps_what_it_found()
    {
        var report = Run(Laptop,
            new Fake("a", [F("temp.user", 10), F("no.such", 5), F("temp.system", 7)]),
            new Fake("b", Then(F("setup.logs", 20), new IOException("disk gone"))),
            new Fake("c", Then(F("temp.user", 99), new IOException("ran")), Applies: false),
            new Fake("d", [F("crash.dumps", 20), F("recycle.bin", 0)]));

        // Findings are ordered largest first, and the two 20-byte ones keep scanner order. Scanner
        // a stops at its unknown id, so only the finding before it stays. Scanner c does not
        // apply, so its exception never appears.
        Assert.Equal(["setup.logs", "crash.dumps", "temp.user", "recycle.bin"], report.Findings.Select(f => f.KnowledgeId));
        // Each failure line is the scanner's name, a colon and the message.
        Assert.Equal(["a: Scanner 'a' produced 'no.such' with no explanation behind it.", "b: disk gone"], report.Failures);
    }

    [Theory]
    [InlineData(false, null, RiskLevel.Safe, true, true)]
    [InlineData(true, null, RiskLevel.Safe, true, false)]
    [InlineData(false, "browser-running", RiskLevel.Safe, true, false)]
    [InlineData(false, null, RiskLevel.Mild, true, false)]
    [InlineData(false, null, RiskLevel.Safe, false, false)]
    public void Only_a_safe_unblocked_finding_on_a_machine_that_may_act_stays_ticked(bool adviseOnly, string? blocker, RiskLevel risk, bool asked, bool ticked)
    {
        // The asked flag goes in as RecommendedByDefault; risk and blocker vary per case.
        var input = F("temp.user", 5, asked, risk, blocker);

        var output = Assert.Single(Run(Laptop with { AdviseOnly = adviseOnly }, new Fake("a", [input])).Findings);

        Assert.Equal(ticked, output.RecommendedByDefault);
        // Every other property must come out exactly as it went in, compared one by one by
        // reflection.
        foreach (var p in typeof(ScanFinding).GetProperties().Where(p => p.Name != nameof(ScanFinding.RecommendedByDefault)))
            Assert.Equal(p.GetValue(input), p.GetValue(output));
    }

    [Fact]
    public void Cancellation_stops_the_run_instead_of_becoming_a_failure()
    {
        // A cancellation thrown inside a scanner must reach the caller. So must an already
        // cancelled token, even with a scanner that finds nothing.
        var engine = new ScanEngine([new Fake("a", Then(F("temp.user", 1), new OperationCanceledException()))], KnowledgeBase.Default);

        Assert.Throws<OperationCanceledException>(() => engine.Run(Laptop));
        Assert.Throws<OperationCanceledException>(() => new ScanEngine([new Fake("b", [])], KnowledgeBase.Default).Run(Laptop, new CancellationToken(true)));
    }
}
