using System.Text.Json.Nodes;
using BridaZo.App.Tools;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class CameraCheckTests
{
    [Fact]
    public void The_sample_camera_has_no_driver_and_code_28_in_plain_words()
    {
        var m = new StandInMachine();
        m.Enter();
        try
        {
            // The sample machine lists exactly one camera.
            var camera = Assert.Single(CameraCheck.Run());

            Assert.Equal(("Integrated Camera", null, false, 28, "No driver installed"),
                (camera.Device.Name, camera.Driver, camera.InBox, camera.Device.ProblemCode, camera.ProblemTitle));
        }
        finally
        {
            // Leave runs before the delete, so nothing still points at the folder when it goes.
            StandInMachine.Leave();
            Directory.Delete(m.Folder, true);
        }
    }

    /// <summary>
    /// The provider decides: oem9.inf counts as in-box when Microsoft published it and not when
    /// another maker did.
    /// </summary>
    [Theory]
    [InlineData("usbvideo.inf", "Microsoft", true)]
    [InlineData("oem9.inf", "Microsoft", true)]
    [InlineData("oem9.inf", "Chicony Electronics", false)]
    public void A_driver_is_windows_own_unless_a_maker_published_it(string inf, string provider, bool inBox)
    {
        // wmi.json is edited before Enter, so CameraCheck's queries see the added row.
        var m = new StandInMachine();
        var file = Path.Combine(m.Folder, "wmi.json");
        var wmi = JsonNode.Parse(File.ReadAllText(file))!;
        // The DeviceID matches the sample camera, so the row becomes that camera's driver.
        wmi["root\\cimv2"]!["Win32_PnPSignedDriver"]!.AsArray().Add(new JsonObject
        {
            ["DeviceName"] = "Integrated Camera", ["DeviceID"] = "USB\\VID_13D3&PID_56FB&MI_00\\6&2B2C1F0&0&0000",
            ["DeviceClass"] = "CAMERA", ["DriverProviderName"] = provider, ["DriverVersion"] = "10.0.26100.1", ["InfName"] = inf, ["IsSigned"] = true,
        });
        File.WriteAllText(file, wmi.ToJsonString());
        m.Enter();
        try
        {
            var camera = Assert.Single(CameraCheck.Run());

            Assert.Equal((inf, inBox), (camera.Driver?.InfName, camera.InBox));
        }
        finally
        {
            StandInMachine.Leave();
            Directory.Delete(m.Folder, true);
        }
    }
}
