/*
 * Tests how ActionPlan.Build turns a driver scan, old driver copies and device problems into plan
 * actions, each with a Safety level and a Done flag. It also tests how ActionPlan.Sort,
 * ActionPlan.Filter and SearchRow.Build present those actions. The helpers below build each kind
 * of input from fixed defaults, with dates counted from one shared Now, and Plan wraps them into
 * one Build call.
 */
using BridaZo.App;
using BridaZo.App.Engine;
using BridaZo.App.Tools;
using RainCleaner.Core.Drivers;

namespace BridaZo.Tests;

public class ActionPlanTests
{
    /// <summary>
    /// Read once, so every date a helper derives is counted from the same instant.
    /// </summary>
    static readonly DateTime Now = DateTime.Now;

    /// <summary>
    /// NewDate is newerByDays after CurrentDate, so a negative value makes the offer an older
    /// driver than the one installed.
    /// </summary>
    static UpdateItem Offer(string device, string cls, int newerByDays = 30, ItemState state = ItemState.Ready) => new()
    {
        Device = device, Category = cls, InstanceId = "ID\\" + device, Source = "Windows Update",
        CurrentVersion = "1.0", CurrentDate = Now.AddYears(-1), NewVersion = "2.0", NewDate = Now.AddYears(-1).AddDays(newerByDays),
        State = state,
    };

    /// <summary>
    /// The device facts are left mostly unknown, so only the class and the problem code vary.
    /// </summary>
    static Explainer.Item Problem(string device, string cls, int code) =>
        new(device, cls, code, [], new DeviceFacts(device, cls, code, Tri.Unknown, "", "", Tri.Unknown, Tri.Unknown, false, 0));

    static InstalledDriver Driver(string name, string cls, int ageYears = 1, string maker = "Contoso") => new()
    {
        DeviceName = name, DeviceId = "ID\\" + name, DeviceClass = cls, Manufacturer = maker, Version = "1.0", Date = Now.AddYears(-ageYears),
    };

    static OldPackage Copy(string inf) => new("oem9.inf", inf, "Display", "NVIDIA", "1.0", "2020-01-01", "2.0", "x", 1 << 20);

    /// <summary>
    /// An omitted list becomes empty, so each test builds a plan from one kind of input only.
    /// </summary>
    static List<PlanAction> Plan(List<InstalledDriver>? installed = null, List<UpdateItem>? updates = null,
        List<OldPackage>? copies = null, List<Explainer.Item>? problems = null) =>
        ActionPlan.Build(new DriverScan.Result(installed ?? [], updates ?? [], 0, null, Now), copies ?? [], problems ?? []);

    /// <summary>
    /// Updates: MEDIA is Safe, DISPLAY NeedsAttention, and NET or an empty class Risky. An older
    /// offer moves one level up, so MEDIA becomes NeedsAttention and NET SuperRisky. Problems: code
    /// 28 is NeedsAttention on Media and Risky on Net, while code 22 on Net and code 45 on
    /// DiskDrive are Safe. Reviewing a five-year-old driver and removing a copy are Safe.
    /// </summary>
    [Theory]
    [InlineData("update", "MEDIA", 30, Safety.Safe)]
    [InlineData("update", "DISPLAY", 30, Safety.NeedsAttention)]
    [InlineData("update", "NET", 30, Safety.Risky)]
    [InlineData("update", "", 30, Safety.Risky)]
    [InlineData("update", "MEDIA", -30, Safety.NeedsAttention)]
    [InlineData("update", "NET", -30, Safety.SuperRisky)]
    [InlineData("problem", "Media", 28, Safety.NeedsAttention)]
    [InlineData("problem", "Net", 28, Safety.Risky)]
    [InlineData("problem", "Net", 22, Safety.Safe)]
    [InlineData("problem", "DiskDrive", 45, Safety.Safe)]
    [InlineData("review", "MEDIA", 5, Safety.Safe)]
    [InlineData("copy", "Display", 0, Safety.Safe)]
    public void Safety_follows_what_the_action_changes_and_on_which_class(string kind, string cls, int n, Safety expected)
    {
        // n means days newer for an update, the problem code for a problem and the driver's age in
        // years for a review; a copy ignores it.
        var plan = kind switch
        {
            "update" => Plan(updates: [Offer("Dev", cls, newerByDays: n)]),
            "problem" => Plan(problems: [Problem("Dev", cls, n)]),
            "review" => Plan(installed: [Driver("Dev", cls, ageYears: n)]),
            _ => Plan(copies: [Copy("nv.inf")]),
        };

        // Assert.Single also checks that one input yields exactly one action.
        Assert.Equal(expected, Assert.Single(plan).Safety);
    }

    /// <summary>
    /// Only ItemState.Done counts as done; Failed and Installing do not.
    /// </summary>
    [Theory]
    [InlineData(ItemState.Done, true)]
    [InlineData(ItemState.Failed, false)]
    [InlineData(ItemState.Installing, false)]
    public void An_update_is_done_only_once_it_installed(ItemState state, bool done) =>
        Assert.Equal(done, Assert.Single(Plan(updates: [Offer("Dev", "MEDIA", state: state)])).Done);

    [Fact]
    public void A_driver_with_an_update_is_not_also_reviewed_and_a_young_one_not_at_all()
    {
        // Old and Offered are both five years old, but Offered has an offer, so it gets only an
        // Update. Young is one year old and gets nothing. The tuples are ordered, so plan order is
        // not checked.
        var plan = Plan(installed: [Driver("Old", "MEDIA", 5), Driver("Offered", "MEDIA", 5), Driver("Young", "MEDIA", 1)],
            updates: [Offer("Offered", "MEDIA")]);

        Assert.Equal([("Offered", ActionPlan.Update), ("Old", ActionPlan.Review)], plan.Select(a => (a.Device, a.Type)).Order());
    }

    /// <summary>
    /// Eight actions: Camera is a review, Sound an update already done, Disk an older offer, nv.inf
    /// a copy, Printer a code 28 problem and Pad a code 22 problem.
    /// </summary>
    static List<PlanAction> Mixed() => Plan(
        installed: [Driver("Camera", "IMAGE", 5)],
        updates: [Offer("Wifi", "NET"), Offer("Gpu", "DISPLAY"), Offer("Sound", "MEDIA", state: ItemState.Done), Offer("Disk", "DISKDRIVE", -30)],
        copies: [Copy("nv.inf")],
        problems: [Problem("Printer", "Printer", 28), Problem("Pad", "Mouse", 22)]);

    /// <summary>
    /// In every order the finished Sound comes last. In the Safety order the Safe Camera, Pad and
    /// nv.inf come first, then Printer and Gpu, then Wifi, then Disk.
    /// </summary>
    [Theory]
    [InlineData(PlanSort.Priority, "Printer Gpu Wifi Disk Camera Pad nv.inf Sound")]
    [InlineData(PlanSort.ActionType, "Printer Pad nv.inf Camera Disk Gpu Wifi Sound")]
    [InlineData(PlanSort.Safety, "Camera Pad nv.inf Printer Gpu Wifi Disk Sound")]
    public void Sort_orders_by_the_chosen_field_with_finished_ones_last(PlanSort by, string devices) =>
        Assert.Equal(devices, string.Join(" ", ActionPlan.Sort(Mixed(), by).Select(a => a.Device)));

    /// <summary>
    /// Results are ordered case-insensitively, so only the set of devices is compared.
    /// MostLikeMyMoney keeps the Safe and NeedsAttention actions but leaves out the finished Sound
    /// even with hideDone false.
    /// </summary>
    [Theory]
    [InlineData(PlanFilter.All, false, "Camera Disk Gpu nv.inf Pad Printer Sound Wifi")]
    [InlineData(PlanFilter.All, true, "Camera Disk Gpu nv.inf Pad Printer Wifi")]
    [InlineData(PlanFilter.Safe, false, "Camera nv.inf Pad Sound")]
    [InlineData(PlanFilter.Safe, true, "Camera nv.inf Pad")]
    [InlineData(PlanFilter.Risky, false, "Wifi")]
    [InlineData(PlanFilter.SuperRisky, false, "Disk")]
    [InlineData(PlanFilter.MostLikeMyMoney, false, "Camera Gpu nv.inf Pad Printer")]
    public void Filter_keeps_the_tab_s_level_and_drops_finished_ones_when_asked(PlanFilter level, bool hideDone, string devices) =>
        Assert.Equal(devices, string.Join(" ", ActionPlan.Filter(Mixed(), level, hideDone).Select(a => a.Device).Order(StringComparer.OrdinalIgnoreCase)));

    [Fact]
    public void Each_device_row_shows_its_best_action_and_a_device_without_a_driver_gets_a_row()
    {
        // Only Gpu is made by NVIDIA, which the last search relies on.
        var installed = new List<InstalledDriver> { Driver("Gpu", "DISPLAY", 5, "NVIDIA"), Driver("Sound", "MEDIA"), Driver("Keys", "KEYBOARD") };
        // Gpu has both an update and a code 43 problem. Reader has a code 28 problem but no
        // installed driver, and so no DeviceRow.
        var plan = Plan(installed, [Offer("Gpu", "DISPLAY"), Offer("Sound", "MEDIA", state: ItemState.Done)], [Copy("nv.inf")],
            [Problem("Gpu", "Display", 43), Problem("Reader", "SmartCardReader", 28)]);
        var devices = installed.Select(d => new DeviceRow(d)).ToList();

        var rows = SearchRow.Build(devices, plan, "");

        // Rows follow the installed devices in order, then the devices known only from a problem.
        Assert.Equal(["Gpu", "Sound", "Keys", "Reader"], rows.Select(r => r.DeviceName));
        // For Gpu the problem action is shown as best rather than the update.
        Assert.Equal(("Has a problem", "The device reported a failure", "Restart this device"), (rows[0].SearchStatus, rows[0].Problem, rows[0].BestTitle));
        Assert.Equal(("Looks fine", "Update to 2.0"), (rows[1].SearchStatus, rows[1].BestTitle));
        // With no action, the row takes its reason from the device row's own Why.
        Assert.Equal(("Nothing to do", devices[2].Why), (rows[2].BestTitle, rows[2].BestReason));
        Assert.Equal(("SmartCardReader", "No driver installed", "Search Windows Update"), (rows[3].Type, rows[3].Problem, rows[3].BestTitle));
        // Surrounding spaces and lower case still find only the Gpu row, the one whose maker is
        // NVIDIA.
        Assert.Equal(["Gpu"], SearchRow.Build(devices, plan, " nvidia ").Select(r => r.DeviceName));
    }
}
