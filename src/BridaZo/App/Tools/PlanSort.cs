namespace BridaZo.App.Tools;

/// <summary>The orders of the "What to do" page's Sort box, in the box's order.</summary>
public enum PlanSort
{
    /// <summary>Priority first, then the safest.</summary>
    Priority,

    /// <summary>Alphabetically by the plain-English reason.</summary>
    PlainEnglish,

    /// <summary>Alphabetically by action type, then by priority.</summary>
    ActionType,

    /// <summary>Safest first, then by priority.</summary>
    Safety,
}
