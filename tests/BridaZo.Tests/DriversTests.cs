using RainCleaner.Core.Drivers;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class DriversTests
{
    [Fact]
    public void Inventory_reads_the_installed_drivers_of_this_pc()
    {
        new StandInMachine().Enter();
        try
        {
            var drivers = DriverInventory.Read();

            Assert.Equal(9, drivers.Count);
            // The graphics device is picked by the vendor code in its device id; Single throws
            // unless exactly one sample driver carries it.
            var gpu = drivers.Single(d => d.DeviceId.Contains("VEN_10DE"));
            Assert.Equal(("DISPLAY", "32.0.15.8115", new DateTime(2026, 9, 20), true), (gpu.DeviceClass, gpu.Version, gpu.Date, gpu.IsSigned));
            Assert.Equal(["Realtek(R) Audio"], drivers.Where(d => d.WorthReviewing).Select(d => d.DeviceName));
        }
        finally { StandInMachine.Leave(); }
    }

    [Theory]
    [InlineData("MEDIA", 4, "Realtek", true)]
    [InlineData("MEDIA", 2, "Realtek", false)]
    [InlineData("DISKDRIVE", 6, "Samsung", false)]
    [InlineData("MEDIA", 20, "Microsoft", false)]
    public void An_old_driver_is_worth_a_look_only_on_a_device_used_directly_and_never_for_a_placeholder_date(string cls, int yearsOld, string maker, bool expected)
    {
        // The extra 30 days push each date past the whole years: 4 years becomes about 4 years and
        // a month, clear of the boundary.
        var d = new InstalledDriver { DeviceClass = cls, Manufacturer = maker, Date = DateTime.Now.AddDays(-365.25 * yearsOld - 30) };
        Assert.Equal(expected, d.WorthReviewing);
    }

    [Fact]
    public void Vendor_detection_names_the_graphics_and_board_makers_and_their_updaters()
    {
        new StandInMachine().Enter();
        try
        {
            var found = new VendorDrivers().Detect();

            Assert.Equal([("NVIDIA", "graphics", true), ("ASUS", "board", false), ("Intel", "chipset", true)],
                found.Select(s => (s.Vendor, s.Kind, s.ToolInstalled)));
            Assert.Equal("32.0.15.8115", found[0].InstalledVersion);
        }
        finally { StandInMachine.Leave(); }
    }
}
