using BridaZo.App.Tools;
using RainCleaner.Core.Programs;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class GhostCheckTests
{
    [Fact]
    public void Ghost_check_finds_the_driver_no_installed_program_owns_on_the_sample_pc()
    {
        var m = new StandInMachine();
        m.Enter();
        try
        {
            var result = GhostCheck.Run();

            var ghost = Assert.Single(result.Ghosts);
            Assert.Equal(("Driver", "rt640x64", "Running"), (ghost.Kind, ghost.Name, ghost.State));
            Assert.Equal(Path.Combine(m.Folder, "Windows", "System32", "drivers", "rt640x64.sys"), ghost.File);
            Assert.EndsWith("no installed program or publisher is named with rt640x64, Realtek, RT640.", ghost.Why);
            // disk and Winmgmt are Microsoft's; kacd and DSAService lie in their programs' folders; the NVIDIA, Intel and HWiNFO drivers share a name.
            Assert.Equal((9, 2, 2, 4), (result.Checked, result.Microsoft, result.ByFile, result.ByName));
            Assert.Empty(result.Unread);
        }
        finally
        {
            StandInMachine.Leave();
            Directory.Delete(m.Folder, true);
        }
    }

    /// <summary>
    /// A shared vendor word in the display name is enough to match. A name that only begins with a
    /// program's word fails, since the word must be whole. Common words such as Update and Service
    /// are not distinctive, so the svc64 case matches nothing.
    /// </summary>
    [Theory]
    [InlineData("ibtusb", "Intel(R) Wireless Bluetooth(R)", "Intel(R) Driver & Support Assistant")]
    [InlineData("nvlddmkm", "NVIDIA Windows Kernel Mode Driver", "NVIDIA app")]
    [InlineData("rt640x64", "Realtek RT640 NT Driver", null)]
    [InlineData("HWiNFO64A", "", null)]
    [InlineData("svc64", "Windows Update Service 64", null)]
    public void A_name_matches_a_program_only_by_a_whole_distinctive_word(string name, string display, string? program)
    {
        InstalledProgram[] programs =
        [
            new("HWiNFO64 Version 8.90", "Martin Malik - REALiX", "8.90", ""),
            new("Intel(R) Driver & Support Assistant", "Intel", "25.3", ""),
            new("NVIDIA app", "NVIDIA Corporation", "11.0", ""),
            new("Kestrel Update Service", "Kestrel Games", "1.0", ""),
        ];

        Assert.Equal(program, GhostCheck.ByName(programs, name, display)?.Name);
    }
}
