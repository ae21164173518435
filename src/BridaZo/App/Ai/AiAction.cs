namespace BridaZo.App.Ai;

/// <summary>
/// A step Rain AI suggests in its reply with an <c>ACTION: kind | device | reason</c> line. It is
/// only ever shown as a button; the user decides whether it runs.
/// </summary>
/// <param name="Kind">What to do, in lower case: "restore_point" or "open_vendor_page" (other kinds
/// are returned too, and the window ignores them).</param>
/// <param name="Device">The device the step is about, as the assistant named it ("" when none).</param>
/// <param name="Reason">Why, in one sentence for the user ("" when none).</param>
public sealed record AiAction(string Kind, string Device, string Reason)
{
    /// <summary>Words that name the whole PC rather than one device, so they are not searched for.</summary>
    private static readonly HashSet<string> NoDevice = new(StringComparer.OrdinalIgnoreCase)
    { "", "-", "—", "none", "n/a", "system", "pc", "computer", "all", "any", "this pc" };

    /// <summary>The text to look the device up with in the update list: the device name, or "" when
    /// the action names no particular device.</summary>
    public string Query => NoDevice.Contains(Device.Trim()) ? "" : Device.Trim();
}
