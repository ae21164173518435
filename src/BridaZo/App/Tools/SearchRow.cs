namespace BridaZo.App.Tools;

/// <summary>One row of the Tools page's search grid: a scanned device and the best action the plan has for it.</summary>
/// <param name="DeviceName">The device's name.</param>
/// <param name="Type">Its class ("DISPLAY", "NET"…).</param>
/// <param name="SearchStatus">"Has a problem", "Update ready", or the device list's own status.</param>
/// <param name="Problem">What Windows reports wrong with it, or "".</param>
/// <param name="BestTitle">The best action's title, or "Nothing to do".</param>
/// <param name="BestReason">Why, in plain English.</param>
/// <param name="Best">The best action, for the window to carry out or ask Rain about; null when there is none.</param>
public sealed record SearchRow(
    string DeviceName, string Type, string SearchStatus, string Problem, string BestTitle, string BestReason, PlanAction? Best)
{
    /// <summary>
    /// The rows whose name, class, status, problem, best title, vendor, version or device id
    /// contains <paramref name="text"/>, ignoring case; a blank text gives every row. One row per scanned device, plus one per device
    /// that has actions in the <paramref name="plan"/> but no driver among <paramref name="devices"/>
    /// (a device with no driver, code 28). A device's actions are matched by device id, or by name
    /// when the action has no id; old copies belong to no device. The best is the first unfinished
    /// one by priority, then safety.
    /// </summary>
    public static List<SearchRow> Build(IEnumerable<DeviceRow> devices, IReadOnlyList<PlanAction> plan, string text)
    {
        var t = text.Trim();
        var actions = plan.Where(a => a.Type != ActionPlan.RemoveOld).ToList();
        var rows = new List<SearchRow>();
        var all = devices.ToList();
        foreach (var d in all)
        {
            var row = Row(d.Name, d.Category, actions.Where(a => Fits(a, d)).ToList(), d.Status, d.Why);
            if (Has(t, row, d.Vendor, d.Version, d.Source.DeviceId)) rows.Add(row);
        }
        foreach (var g in actions.Where(a => !all.Any(d => Fits(a, d))).GroupBy(a => a.Device, StringComparer.OrdinalIgnoreCase))
        {
            var row = Row(g.Key, g.First().Class, g.ToList(), "—", "");
            if (Has(t, row, g.First().DeviceId)) rows.Add(row);
        }
        return rows;
    }

    /// <summary>The row for one device and its actions; <paramref name="status"/> and <paramref name="why"/> stand when no action says more.</summary>
    private static SearchRow Row(string name, string type, List<PlanAction> mine, string status, string why)
    {
        var best = mine.OrderBy(a => a.Done).ThenBy(a => a.Priority).ThenBy(a => a.Safety).FirstOrDefault();
        var problem = mine.Select(a => a.Source).OfType<Explainer.Item>().FirstOrDefault() is { } p ? Pnp.Explain(p.Code).Title : "";
        status = problem.Length > 0 ? "Has a problem" : mine.Any(a => a is { Type: ActionPlan.Update, Done: false }) ? "Update ready" : status;
        return new SearchRow(name, type, status, problem, best?.Title ?? "Nothing to do", best?.Reason ?? why, best);
    }

    /// <summary>Whether an action is about this device.</summary>
    private static bool Fits(PlanAction a, DeviceRow d) => a.DeviceId.Length > 0
        ? a.DeviceId.Equals(d.Source.DeviceId, StringComparison.OrdinalIgnoreCase)
        : a.Device.Equals(d.Source.DeviceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the text is blank or found in the row's short texts or one of the <paramref name="more"/> fields.</summary>
    private static bool Has(string t, SearchRow r, params string[] more) => t.Length == 0
        || more.Concat([r.DeviceName, r.Type, r.SearchStatus, r.Problem, r.BestTitle])
            .Any(s => s.Contains(t, StringComparison.OrdinalIgnoreCase));
}
