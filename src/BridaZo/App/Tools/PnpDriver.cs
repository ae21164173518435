namespace BridaZo.App.Tools;

/// <summary>
/// One installed driver as Windows lists it for a device. <see cref="Date"/> is text that
/// <c>DateTime.TryParse</c> reads with the invariant culture.
/// </summary>
public sealed record PnpDriver(string DeviceName, string InstanceId, string Class, string Provider,
    string Version, string Date, string InfName, bool Signed);
