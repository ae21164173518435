/*
 * Builds the plain-text report from a machine, one driver row, a health result and one problem
 * device. It then checks a line from each section: the PC, health, problems and drivers.
 */
using BridaZo.App;
using BridaZo.App.Oem;
using BridaZo.App.Tools;
using RainCleaner.Core.Drivers;

namespace BridaZo.Tests;

public class ReportTests
{
    [Fact]
    public void Build_lists_the_pc_its_health_its_problem_devices_and_its_drivers()
    {
        var machine = new MachineInfo("Contoso", "Book 14", "", "", "", true, 0, "Windows 11");
        var drivers = new List<DeviceRow> { new(new InstalledDriver { DeviceName = "Wi-Fi 6 AX201", Manufacturer = "Intel", DeviceClass = "Net", Version = "22.1.0.3", IsSigned = true }) };
        // These arguments are expected to give 90 points and the Healthy label.
        var health = Health.Compute(1, 0, 0, 1, false);
        var problems = new List<PnpDevice> { new("USB camera", @"USB\VID_1\1", "Camera", "Contoso", 10, "Error", "") };

        var text = Report.Build(machine, drivers, health, problems);

        Assert.Contains("PC: Contoso Book 14 · Windows 11 (64-bit)", text);
        Assert.Contains("Health: 90/100, Healthy", text);
        // Problem code 10 is expected to be spelled out as a device that could not start.
        Assert.Contains("  USB camera: The device could not start (code 10)", text);
        Assert.Contains("Drivers: 1", text);
        // The driver has no date set, so a dash stands in its column.
        Assert.Contains("  Wi-Fi 6 AX201 · Intel · Net · 22.1.0.3 · — · Signed · Looks fine", text);
    }
}
