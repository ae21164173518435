/*
 * Holds one Plug and Play device as read from WMI.
 */
namespace BridaZo.App.Tools;

public sealed record PnpDevice(string Name, string InstanceId, string Class, string Manufacturer, int ProblemCode, string Status, string HardwareId);
