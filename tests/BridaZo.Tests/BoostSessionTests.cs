/*
 * Tests that a BoostSession saved to its file at BoostSession.Path loads back with the same
 * values, including nested dictionaries and lists. After Clear, Load returns null, and a damaged
 * file also loads as null. Both tests share that one file, so each clears it when done.
 */
using RainCleaner.Core.Boost;

namespace BridaZo.Tests;

public class BoostSessionTests
{
    [Fact]
    public void Save_Load_Clear_round_trip()
    {
        new BoostSession
        {
            GameName = "Quake", GameProcessId = 42, GpuPreferenceExisted = true, MmcssBefore = { ["Priority"] = "2" },
            Background = { new ProcessRestorePoint { ProcessId = 7, PriorityClass = "High", MemoryPriorityChanged = true } },
        }.Save();

        var loaded = BoostSession.Load()!;
        Assert.Equal(("Quake", 42, true, "2"), (loaded.GameName, loaded.GameProcessId, loaded.GpuPreferenceExisted, loaded.MmcssBefore["Priority"]));
        Assert.Equal((7, "High", true), (loaded.Background[0].ProcessId, loaded.Background[0].PriorityClass, loaded.Background[0].MemoryPriorityChanged));

        BoostSession.Clear();
        Assert.Null(BoostSession.Load());
    }

    [Fact]
    public void A_malformed_file_loads_as_null()
    {
        new BoostSession().Save();
        // Save runs first so a file exists at Path to overwrite with broken JSON.
        File.WriteAllText(BoostSession.Path, "{ not json");
        try
        {
            Assert.Null(BoostSession.Load());
        }
        finally
        {
            // Cleared in finally so the damaged file is not left for the other test.
            BoostSession.Clear();
        }
    }
}
