namespace BridaZo.App.Ai;

/// <summary>
/// The licence server's answer to "may this PC use Rain AI now?".
/// </summary>
/// <param name="Allowed">True only when the server said yes; every failure gives false.</param>
/// <param name="Reason">Why not, as a short code the window turns into text: "addon_required" (offer
/// the add-on), "offline" (the server could not be reached or answered badly), "no_license" (no
/// BridaZo key on this PC), "not_allowed" (the server said no without a reason), or whatever code
/// the server sent. Empty when allowed.</param>
/// <param name="Remaining">Questions left today.</param>
/// <param name="LimitPerDay">Questions allowed per day.</param>
public sealed record AiEntitlement(bool Allowed, string Reason, int Remaining, int LimitPerDay);
