using BridaZo.App.Engine;

namespace BridaZo.App.Tools;

/// <summary>
/// The "What to do" page's list: one action per device problem, offered update, old driver worth a
/// look and unused old driver copy, each with a plain-English reason, a safety level and a
/// priority. Building, sorting and filtering it changes nothing on the PC.
/// </summary>
public static class ActionPlan
{
    /// <summary>Action type of a driver update Windows Update or the graphics maker offers.</summary>
    public const string Update = "Update driver";

    /// <summary>Action type of a device Windows reports a problem code for.</summary>
    public const string Fix = "Fix device problem";

    /// <summary>Action type of an old driver of a directly used device that has no update offered.</summary>
    public const string Review = "Review driver";

    /// <summary>Action type of an older driver copy in the store that no device uses.</summary>
    public const string RemoveOld = "Remove old copy";

    /// <summary>
    /// Builds the list from the last <paramref name="scan"/> (null when none has run), the
    /// <paramref name="oldCopies"/> <see cref="StoreCleanup.Find"/> gave and the device
    /// <paramref name="problems"/> <see cref="Explainer.ForThisPc"/> gave. Priorities: 1 a device
    /// with a problem, 2 an update, 3 a driver to review or a device turned off (code 22, which the
    /// scan does not count as a problem), 4 an old copy (it only frees space). An update is done
    /// once it installed; nothing else is ever done, since it leaves the list when it is.
    /// </summary>
    public static List<PlanAction> Build(DriverScan.Result? scan, IReadOnlyList<OldPackage> oldCopies, IReadOnlyList<Explainer.Item> problems)
    {
        var plan = new List<PlanAction>();
        foreach (var p in problems)
        {
            var (title, text, steps) = Pnp.Explain(p.Code);
            // Only Windows Update and the Passport put a driver in; rescan, restart and enable keep it.
            var safety = steps.Any(s => s is "wu" or "passport") ? Max(Safety.NeedsAttention, DriverChange(p.Class)) : Safety.Safe;
            plan.Add(new PlanAction(p.Device, "", p.Class, Fix, steps.Length > 0 ? Step(steps[0]) : title,
                string.Join(" ", p.Explanations.Select(e => e.Text).Prepend(text)), safety, p.Code == 22 ? 3 : 1, false, p));
        }

        var updates = scan?.Updates ?? [];
        foreach (var u in updates)
        {
            // The scan never offers an older graphics driver; an offer dated before the installed
            // driver goes backwards, one level riskier.
            var older = u.NewDate < u.CurrentDate;
            var reason = $"{u.Source} offers {(u.NewVersion.Length > 0 ? "version " + u.NewVersion : "a newer driver")} for this device"
                + (u.CurrentVersion.Length > 0 ? $" in place of {u.CurrentVersion}." : ".")
                + (Pnp.IsCritical(u.Category) ? " It is a network, storage or system device: a wrong driver can cut the connection or stop the PC from starting." : "")
                + (older ? " The offered driver is dated before the one installed." : "");
            plan.Add(new PlanAction(u.Device, u.InstanceId, u.Category, Update,
                u.NewVersion.Length > 0 ? "Update to " + u.NewVersion : "Install the newer driver", reason,
                DriverChange(u.Category) + (older ? 1 : 0), 2, u.IsDone, u));
        }

        foreach (var d in scan?.Installed ?? [])
        {
            if (!d.WorthReviewing || updates.Any(u => u.InstanceId.Equals(d.DeviceId, StringComparison.OrdinalIgnoreCase))) continue;
            var row = new DeviceRow(d);
            plan.Add(new PlanAction(row.Name, d.DeviceId, d.DeviceClass, Review, "Look for a newer driver", row.Why, Safety.Safe, 3, false, d));
        }

        // StoreCleanup only offers a copy no device runs on while a newer one stays.
        foreach (var p in oldCopies)
            plan.Add(new PlanAction(p.OriginalInf, "", p.Class, RemoveOld, $"Remove {p.OriginalInf} {p.Version}",
                $"An older copy of this {p.Class} driver from {p.Provider}. No device uses it and the newer {p.NewerVersion} stays, so removing it only frees {StoreCleanup.Gb(p.Bytes)}.",
                Safety.Safe, 4, false, p));
        return plan;
    }

    /// <summary>
    /// The list in the Sort box's order <paramref name="by"/>; finished actions always come last,
    /// and the device name breaks ties.
    /// </summary>
    public static List<PlanAction> Sort(IEnumerable<PlanAction> list, PlanSort by)
    {
        var open = list.OrderBy(a => a.Done);
        var sorted = by switch
        {
            PlanSort.PlainEnglish => open.ThenBy(a => a.Reason, StringComparer.CurrentCultureIgnoreCase),
            PlanSort.ActionType => open.ThenBy(a => a.Type).ThenBy(a => a.Priority),
            PlanSort.Safety => open.ThenBy(a => a.Safety).ThenBy(a => a.Priority),
            _ => open.ThenBy(a => a.Priority).ThenBy(a => a.Safety),
        };
        return sorted.ThenBy(a => a.Device, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The actions the filter tab <paramref name="level"/> shows, in the order given, without the
    /// finished ones when <paramref name="hideDone"/>. "Most like my money+" is the Safe and
    /// Needs-attention actions that are not done; sorted by priority it puts the actions most worth
    /// doing at the least risk first.
    /// </summary>
    public static List<PlanAction> Filter(IEnumerable<PlanAction> list, PlanFilter level, bool hideDone) =>
        list.Where(a => !(hideDone && a.Done) && level switch
        {
            PlanFilter.MostLikeMyMoney => !a.Done && a.Safety <= Safety.NeedsAttention,
            PlanFilter.Safe => a.Safety == Safety.Safe,
            PlanFilter.NeedsAttention => a.Safety == Safety.NeedsAttention,
            PlanFilter.Risky => a.Safety == Safety.Risky,
            PlanFilter.SuperRisky => a.Safety == Safety.SuperRisky,
            _ => true,
        }).ToList();

    /// <summary>
    /// Changing the driver of a class that is never rolled back automatically (network, storage,
    /// system, unknown) is Risky, of the graphics device Needs attention, of any other Safe.
    /// </summary>
    private static Safety DriverChange(string cls) =>
        !Pnp.IsSafeToRollBack(cls) ? Safety.Risky
        : cls.Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) ? Safety.NeedsAttention : Safety.Safe;

    /// <summary>The riskier of two levels.</summary>
    private static Safety Max(Safety a, Safety b) => a > b ? a : b;

    /// <summary>A step of <see cref="Pnp.Explain"/> in the words of the problem card's button.</summary>
    private static string Step(string step) => step switch
    {
        "rescan" => "Rescan hardware",
        "restart" => "Restart this device",
        "enable" => "Enable this device",
        "wu" => "Search Windows Update",
        _ => "Check my Passport",
    };
}
