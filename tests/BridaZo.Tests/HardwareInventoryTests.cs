using System.Globalization;
using RainCleaner.Core.Hardware;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class HardwareInventoryTests
{
    [Fact]
    public void Read_gives_the_sample_pcs_processor_memory_disk_and_battery()
    {
        var m = new StandInMachine();
        var culture = CultureInfo.CurrentCulture;
        // The culture is switched before Enter and restored in finally. Figures such as 16.0 GB
        // and 2,150 h then format the same on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        m.Enter();
        try
        {
            var parts = HardwareInventory.Read();
            var rows = parts.Where(p => p.Group is "hw.group.cpu" or "hw.group.memory" or "hw.group.storage")
                .Select(p => $"{p.Name}|{p.Detail}|{p.Reading}|{p.NoteKey}|{p.IsWarning}");

            // A missing Reading or NoteKey prints as nothing between pipes. Memory gives a row per
            // module plus a summary with the free-slot note, and the disk gives a size row and a
            // counters row.
            Assert.Equal([
                "Intel(R) Core(TM) i7-13700H|14 cores · 20 threads · 2400 MHz · socket U3E1|||False",
                "16.0 GB DDR5|Samsung M425R2GA3BB0-CQKOD · 4800 MHz · slot DIMM 0|||False",
                "16.0 GB in total|1 of 2 slots used||hw.note.freeslot|False",
                "SAMPLE NVMe SSD 1TB|953.9 GB · SSD · NVMe|38 °C||False",
                "SAMPLE NVMe SSD 1TB|wear 3 % · 2,150 h powered on · read errors 0 · write errors 0||hw.note.reportedbydrive|False"], rows);
            // 81,000 of 90,000 mWh is 90 % of the design capacity, worn 10 %: not yet a warning.
            var battery = Assert.Single(parts, p => p.Group == "hw.group.battery");
            Assert.Equal(("X15SA Battery", "90%", false), (battery.Name, battery.Reading, battery.IsWarning));
            Assert.EndsWith(" · 142 charge cycles", battery.Detail);
        }
        finally
        {
            StandInMachine.Leave();
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(m.Folder, true);
        }
    }

    /// <summary>
    /// At 92% used a system drive warns despite 80 GiB free. At 55% used it still warns with 9 GiB
    /// free, while 90% with 10 GiB free does not. A non-system drive at 99% does not warn.
    /// </summary>
    [Theory]
    [InlineData(100, 10, true, "90% used", false)]
    [InlineData(1000, 80, true, "92% used", true)]
    [InlineData(20, 9, true, "55% used", true)]
    [InlineData(100, 1, false, "99% used", false)]
    public void Only_a_nearly_full_system_drive_is_a_warning(long totalGiB, long freeGiB, bool isSystem, string reading, bool warning)
    {
        // Shifting left by 30 turns GiB into bytes; for example, 100 << 30 is 107,374,182,400.
        var part = HardwareInventory.CapacityPart("C:", totalGiB << 30, freeGiB << 30, isSystem);

        Assert.Equal((reading, warning, warning ? "hw.note.capacitytight" : null), (part.Reading, part.IsWarning, part.NoteKey));
    }

    [Fact]
    public void FromRaw_drops_figures_no_drive_reports()
    {
        // Both all-unreported input sets give an empty record. Zeros after 149 pass through
        // unchanged, so zero counts as a real reading.
        Assert.True(HardwareInventory.FromRaw(0, -1, -1, -1, -1).IsEmpty);
        Assert.True(HardwareInventory.FromRaw(150, 256, null, null, null).IsEmpty);
        Assert.Equal(new DiskReliability(149, 0, 0, 0, 0), HardwareInventory.FromRaw(149, 0, 0, 0, 0));
    }

    [Theory]
    [InlineData(12, 900L, true, "wear 12 % · 900 h powered on")]
    [InlineData(12, 900L, false, "900 h powered on")]
    [InlineData(12, null, false, "")]
    [InlineData(null, null, true, "")]
    public void ReliabilityPart_shows_wear_only_for_solid_state_and_says_when_nothing_is_reported(int? wear, long? hours, bool ssd, string detail)
    {
        // Counters are null only when both wear and hours are missing; the remaining figures stay
        // null.
        var counters = wear is null && hours is null ? null : new DiskReliability(40, wear, hours, null, null);

        var part = HardwareInventory.ReliabilityPart("Disk 0", counters, ssd);

        // An empty detail must carry the no-counters note, and any text the reported-by-drive
        // note. The third case drops wear because the disk is not solid state, and it has no
        // hours, so its detail is empty.
        Assert.Equal((detail, detail.Length == 0 ? "hw.note.nocounters" : "hw.note.reportedbydrive"), (part.Detail, part.NoteKey));
    }

    /// <summary>
    /// A count of zero is treated like no count.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData(0L, "")]
    [InlineData(321L, " · 321 charge cycles")]
    public void CycleText_names_only_a_reported_count(long? cycles, string text) =>
        Assert.Equal(text, HardwareInventory.CycleText(cycles));
}
