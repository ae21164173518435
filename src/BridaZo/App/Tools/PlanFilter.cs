namespace BridaZo.App.Tools;

/// <summary>The "What to do" page's filter tabs, in the tabs' order.</summary>
public enum PlanFilter
{
    /// <summary>"Most like my money+": the Safe and Needs-attention actions that are not done.</summary>
    MostLikeMyMoney,

    /// <summary>Only the <see cref="Tools.Safety.Safe"/> actions.</summary>
    Safe,

    /// <summary>Only the <see cref="Tools.Safety.NeedsAttention"/> actions.</summary>
    NeedsAttention,

    /// <summary>Only the <see cref="Tools.Safety.Risky"/> actions.</summary>
    Risky,

    /// <summary>Only the <see cref="Tools.Safety.SuperRisky"/> actions.</summary>
    SuperRisky,

    /// <summary>Every action.</summary>
    All,
}
