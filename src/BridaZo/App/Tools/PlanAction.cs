namespace BridaZo.App.Tools;

/// <summary>One recommended action on the "What to do" page; nothing is changed until the user approves it.</summary>
/// <param name="Device">The device's name, or the driver's own INF name for an old copy.</param>
/// <param name="DeviceId">The device instance id, or "" when the source does not give one (device problems, old copies).</param>
/// <param name="Class">The device or driver class ("DISPLAY", "Net"…), as the source gave it.</param>
/// <param name="Type">What kind of action: one of <see cref="ActionPlan.Update"/>, <see cref="ActionPlan.Fix"/>,
/// <see cref="ActionPlan.Review"/>, <see cref="ActionPlan.RemoveOld"/>.</param>
/// <param name="Title">The step in a few words ("Update to 31.0.101", "Search Windows Update").</param>
/// <param name="Reason">Why, in plain English.</param>
/// <param name="Safety">How much can go wrong doing it.</param>
/// <param name="Priority">1 comes first; several actions share a priority.</param>
/// <param name="Done">Whether it is finished (an update that installed).</param>
/// <param name="Source">What it was made from, so the window can carry it out: the <see cref="Engine.UpdateItem"/>,
/// <see cref="Explainer.Item"/>, <see cref="RainCleaner.Core.Drivers.InstalledDriver"/> or <see cref="OldPackage"/>.</param>
public sealed record PlanAction(
    string Device, string DeviceId, string Class, string Type, string Title, string Reason,
    Safety Safety, int Priority, bool Done, object Source);
