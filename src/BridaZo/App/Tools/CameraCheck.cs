namespace BridaZo.App.Tools;

/// <summary>
/// The "Check Microsoft stack" button: the cameras Windows knows, whether each runs on Windows'
/// own driver or on its maker's, and what any problem Windows reports means.
/// </summary>
public static class CameraCheck
{
    /// <summary>
    /// Every device of the Camera and Image classes with its driver. A driver is Windows' own when
    /// it is not a third-party package (oem*.inf) or Microsoft provides it. Empty when WMI does not
    /// answer (<see cref="Pnp.WmiFailed"/>).
    /// </summary>
    public static List<CameraStatus> Run()
    {
        var drivers = Pnp.Drivers();
        return Pnp.Devices().Where(d => d.Class.ToUpperInvariant() is "CAMERA" or "IMAGE").Select(d =>
        {
            var driver = drivers.FirstOrDefault(x => x.InstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase));
            var inBox = driver is not null && (!driver.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                || driver.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase));
            var (title, text, _) = Pnp.Explain(d.ProblemCode);
            return new CameraStatus(d, driver, inBox, title, text);
        }).ToList();
    }
}
