// Runs a junk scan, the health score and the hardware inventory on this PC and prints them.
using RainCleaner.Core;
using RainCleaner.Core.Hardware;
using RainCleaner.Core.Health;
using RainCleaner.Core.Knowledge;
using RainCleaner.Core.Scanning;
using RainCleaner.Core.Scanning.Scanners;

// The profile calls this PC a desktop and takes its memory size from the GC's
// TotalAvailableMemoryBytes; the engine receives it through Run.
var machine = new MachineProfile(MachineKind.Desktop, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
// These scanners are all the engine runs, so the report can only hold findings of these kinds.
IScanner[] scanners =
[
    new UserTempScanner(), new WindowsTempScanner(), new SetupLogScanner(), new DeliveryOptimizationScanner(),
    new WindowsUpdateCacheScanner(), new BrowserCacheScanner(), new CrashDumpScanner(), new ComponentStoreScanner(),
    new HibernationFileScanner(), new RecycleBinScanner(),
];
// The report carries the totals, the findings and the scanners' failures that the lines below
// print.
var report = new ScanEngine(scanners, KnowledgeBase.Default).Run(machine);

Console.WriteLine($"Junk scan: {RainEngine.FormatSize(report.TotalBytes)} found, {RainEngine.FormatSize(report.RecommendedBytes)} recommended");
// KnowledgeId is padded left-aligned to 24 characters and the size right-aligned to 10, so the
// columns line up; findings recommended by default get a "[ticked]" mark.
foreach (var f in report.Findings)
    Console.WriteLine($"  {f.KnowledgeId,-24} {RainEngine.FormatSize(f.Bytes),10}  {f.ItemCount} item(s){(f.RecommendedByDefault ? "  [ticked]" : "")}");
foreach (var failure in report.Failures)
    Console.WriteLine("  failed: " + failure);

// The system drive is the root of the system directory; when GetPathRoot gives null or an empty
// string, "/" is read instead.
var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } root ? root : "/");
// Used fraction = 1 − free ÷ total: 100 GB free of 400 GB gives 0.75. The recommended bytes from
// the scan count as the cleanable bytes.
var health = HealthScore.Compute(new HealthInputs(
    SystemDriveUsedFraction: 1 - (double)drive.AvailableFreeSpace / drive.TotalSize,
    CleanableBytes: report.RecommendedBytes));
Console.WriteLine($"Health: {health.Score}/100 ({health.Measured} of {health.Total} factors measured)");
foreach (var issue in health.Issues)
    Console.WriteLine($"  -{issue.Points} {issue.Kind}");

Console.WriteLine("Hardware:");
// Each part prints its group padded to 22 characters, then name, detail and reading.
foreach (var part in HardwareInventory.Read())
    Console.WriteLine($"  {part.Group,-22} {part.Name}  {part.Detail}  {part.Reading}");
