namespace BridaZo.App.Tools;

/// <summary>
/// What the ghost check found: the ghosts, the installed programs read, and how the drivers and
/// services looked at were settled (Checked = Microsoft + ByFile + ByName + Ghosts.Count).
/// Unread names the lists Windows would not give (then the check is incomplete, not clean).
/// </summary>
public sealed record GhostCheckResult(
    IReadOnlyList<Ghost> Ghosts, int Programs, int Checked, int Microsoft, int ByFile, int ByName, IReadOnlyList<string> Unread);
