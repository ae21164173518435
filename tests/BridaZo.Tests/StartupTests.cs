/*
 * Tests the startup reader by calling the library in this process instead of running the program.
 * Enter sets process-wide environment variables, so the class joins the StandIn collection, which
 * keeps it from running in parallel with the other tests in that collection. The other tests check
 * how a command line is reduced to its file and how a file is judged to be Microsoft's own.
 */
using RainCleaner.Core.Programs;
using RainCleaner.Core.Startup;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class StartupTests
{
    [Fact]
    public void Startup_lists_run_keys_tasks_and_services_with_their_publishers_but_not_microsofts_own()
    {
        var m = new StandInMachine();
        // Leave in finally clears the variables even if an assertion fails; this class deletes its
        // folder itself.
        m.Enter();
        try
        {
            var items = StartupReader.Read();

            // The machine's Microsoft-owned entries are absent; the first item has an empty
            // publisher.
            Assert.Equal(
            [
                @"RegistryUser|ClipSync|C:\Users\pat\AppData\Roaming\ClipSync\clipsync.exe|",
                @"RegistryMachine32|DSATray|C:\Program Files (x86)\Intel\Driver and Support Assistant\DSATray.exe|Intel",
                @"RunOnceUser|HWiNFO64 update|C:\Program Files\HWiNFO64\HWiNFO64.EXE|Martin Malik - REALiX",
                @"ScheduledTask|Kestrel Anti-Cheat Updater|C:\Program Files\Kestrel Anti-Cheat\kac-update.exe|Kestrel Games",
                @"Service|Intel(R) Driver & Support Assistant|C:\Program Files (x86)\Intel\Driver and Support Assistant\DSAService.exe|Intel",
            ], items.Select(i => $"{i.Source}|{i.Name}|{i.File}|{i.Publisher}"));
            Assert.Equal("Runs clipsync.exe (publisher unknown) every time you sign in.", items[0].Summary);
            Assert.Equal("Runs kac-update.exe from Kestrel Games at every sign-in.", items[3].Summary);
            Assert.Equal(@"Kestrel Anti-Cheat Updater [ScheduledTask]: Runs kac-update.exe from Kestrel Games at every sign-in. Command: ""C:\Program Files\Kestrel Anti-Cheat\kac-update.exe"" --quiet",
                StartupReader.Export(items).Split(Environment.NewLine)[3]);
        }
        finally
        {
            StandInMachine.Leave();
            Directory.Delete(m.Folder, true);
        }
    }

    [Theory]
    [InlineData(@"""C:\Program Files\A\a.exe"" --tray", @"C:\Program Files\A\a.exe")]
    [InlineData(@"C:\Program Files\A\a.exe --tray", @"C:\Program Files\A\a.exe")]
    [InlineData(@"C:\Windows\System32\svchost.exe -k netsvcs -p", @"C:\Windows\System32\svchost.exe")]
    [InlineData(@"C:\Tools\run.cmd /x", @"C:\Tools\run.cmd")]
    [InlineData(@"""C:\Tools\x.exe", @"C:\Tools\x.exe")]
    public void The_file_of_a_command_is_its_quoted_part_or_runs_to_exe(string command, string file) =>
        Assert.Equal(file, StartupReader.FileOf(command));

    [Theory]
    [InlineData(@"C:\Users\pat\AppData\Local\Microsoft\OneDrive\OneDrive.exe", "Microsoft Corporation", true)]
    [InlineData(@"c:\program files\hwinfo64\HWiNFO64.EXE", "Martin Malik - REALiX", false)]
    [InlineData(@"C:\Program Files\HWiNFO64 Pro\HWiNFO64.EXE", null, false)]
    [InlineData(@"C:\Windows\Vendor\tray.exe", "Vendor", false)]
    [InlineData(@"C:\Windows\System32\SecurityHealthSystray.exe", null, true)]
    public void Microsofts_own_is_published_by_microsoft_or_an_unowned_file_under_the_windows_folder(string file, string? publisher, bool microsoft)
    {
        InstalledProgram[] programs =
        [
            new("Microsoft OneDrive", "Microsoft Corporation", "25.1", @"C:\Users\pat\AppData\Local\Microsoft\OneDrive"),
            new("HWiNFO64 Version 8.90", "Martin Malik - REALiX", "8.90", @"C:\Program Files\HWiNFO64\"),
            new("Vendor Tray", "Vendor", "1.0", @"C:\Windows\Vendor"),
            new("Broken entry", "Nobody", "1.0", ""),
        ];

        var owner = InstalledPrograms.Owner(programs, file);

        // Owner matches install folders case-insensitively; a folder whose name only begins with
        // an installed folder's name does not match, and an entry with an empty location matches
        // nothing. An owned file under the Windows folder is not Microsoft's own.
        Assert.Equal((publisher, microsoft), (owner?.Publisher, StartupReader.IsMicrosoft(file, owner, @"C:\Windows")));
    }
}
