/*
 * Turns counts of problem devices, unsigned drivers and older drivers, plus use of the basic
 * display driver, into a score out of 100, a label and one reason line for each deduction. Each
 * count's penalty is capped, so with 3 problem devices (−30) and 6 unsigned drivers (−24, capped
 * to −20) the score is 50, which is "Needs attention".
 */
namespace BridaZo.App.Tools;

public sealed record HealthResult(int Score, string Label, List<string> Reasons);

/// <summary>The machine health score.</summary>
public static class Health
{
    public static HealthResult Compute(int drivers, int unsigned, int worthALook, int problemDevices, bool genericDisplay)
    {
        int score = 100;
        var reasons = new List<string>();
        if (problemDevices > 0)
        {
            int d = Math.Min(40, problemDevices * 10);
            score -= d;
            reasons.Add($"−{d}: {problemDevices} device(s) Windows reports as not working (see Problems)");
        }
        if (unsigned > 0)
        {
            int d = Math.Min(20, unsigned * 4);
            score -= d;
            reasons.Add($"−{d}: {unsigned} unsigned driver(s)");
        }
        if (genericDisplay)
        {
            score -= 10;
            reasons.Add("−10: Windows' basic display driver is in use (no maker graphics driver)");
        }
        if (worthALook > 0)
        {
            int d = Math.Min(15, worthALook * 2);
            score -= d;
            reasons.Add($"−{d}: {worthALook} older driver(s) on devices you use directly — old is not wrong, just worth a look");
        }
        score = Math.Max(0, score);
        if (reasons.Count == 0) reasons.Add("Nothing stands out.");
        // The bands are 90 and up, 70 to 89, 40 to 69, and below 40.
        string label = score >= 90 ? "Healthy"
            : score >= 70 ? "Good, a few things to look at"
            : score >= 40 ? "Needs attention"
            : "Needs attention soon";
        return new HealthResult(score, label, reasons);
    }
}
