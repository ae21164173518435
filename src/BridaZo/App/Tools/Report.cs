using System.Text;
using BridaZo.App.Oem;

namespace BridaZo.App.Tools;

/// <summary>The saved report ("Export report…"): the machine, its drivers, the health score and the
/// devices Windows reports as not working, as plain text.</summary>
public static class Report
{
    /// <summary>Where reports are written: beside the Passports and the history, in BridaZo's data folder.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BridaZo", "reports");

    /// <summary>The report's text, in the order the window shows things: PC, health, problems, drivers.</summary>
    public static string Build(MachineInfo machine, IReadOnlyList<DeviceRow> drivers, HealthResult health, IReadOnlyList<PnpDevice> problems)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"BridaZo report, {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"PC: {machine.Manufacturer} {machine.Model} · {machine.OsLabel} ({(machine.Is64Bit ? "64" : "32")}-bit)");
        sb.AppendLine().AppendLine($"Health: {health.Score}/100, {health.Label}");
        foreach (var r in health.Reasons) sb.AppendLine("  " + r);
        sb.AppendLine().AppendLine($"Devices Windows reports as not working: {problems.Count}");
        foreach (var p in problems) sb.AppendLine($"  {p.Name}: {Pnp.Explain(p.ProblemCode).Title} (code {p.ProblemCode})");
        sb.AppendLine().AppendLine($"Drivers: {drivers.Count}");
        foreach (var d in drivers) sb.AppendLine($"  {d.Name} · {d.Vendor} · {d.Category} · {d.Version} · {d.DateText} · {d.SignedText} · {d.Status}");
        return sb.ToString();
    }

    /// <summary>Writes the report to a new file in <see cref="Folder"/> and returns its path.</summary>
    public static string Save(string text)
    {
        var path = Path.Combine(Folder, $"bridazo-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        Export.WriteFile(path, text);
        return path;
    }
}
