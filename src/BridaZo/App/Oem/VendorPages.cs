/*
 * Turns hardware identity into an official vendor page record, or null when no table entry or
 * maker branch fits. ForPciVendor looks a PCI vendor id up in a fixed case-insensitive table, so
 * "10ec" and "10EC" find the same entry. ForBoard picks a display name from the board id or the
 * model, then chooses the URL by substring tests on the lower-cased manufacturer. Both methods
 * read only static tables and keep no other state.
 */
namespace BridaZo.App.Oem;

/// <summary>
/// Curated catalog. <see cref="VendorPages.ForPciVendor"/> turns a device's PCI vendor ID into that vendor's official
/// download page; <see cref="VendorPages.ForBoard"/> turns the machine's board/model into the board maker's own page.
/// No guessing: either the ID is in the table or it's not.
/// </summary>
public sealed record VendorPage(string Title, string Note, string Url);

public static class VendorPages
{
    // PCI vendor IDs → the maker's official driver/support page
    private static readonly Dictionary<string, (string Vendor, string Url)> Pci = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1002"] = ("AMD",       "https://www.amd.com/en/support/download/drivers.html"),
        ["8086"] = ("Intel",     "https://www.intel.com/content/www/us/en/support/detect.html"),
        ["10EC"] = ("Realtek",   "https://www.realtek.com/Download"),
        ["14E4"] = ("Broadcom",  "https://www.broadcom.com/support/download-search"),
        ["168C"] = ("Qualcomm Atheros", "https://www.qualcomm.com/support"),
        ["14C3"] = ("MediaTek",  "https://www.mediatek.com/products/connectivity-and-networking"),
        ["1B21"] = ("ASMedia",   "https://www.asmedia.com.tw/product"),
        ["11AB"] = ("Marvell",   "https://www.marvell.com/support/downloads.html"),
        ["1102"] = ("Creative",  "https://support.creative.com/Downloads/"),
        ["1106"] = ("VIA",       "https://www.viatech.com/en/support/"),
        ["1969"] = ("Qualcomm Atheros", "https://www.qualcomm.com/support"),
        ["1814"] = ("Ralink / MediaTek", "https://www.mediatek.com/products/connectivity-and-networking"),
    };

    /// <summary>
    /// The id must be the bare four-hex-digit key; a form such as "VEN_10EC" finds no entry.
    /// deviceName is only used in the note text.
    /// </summary>
    public static VendorPage? ForPciVendor(string vendorId, string deviceName)
    {
        if (!Pci.TryGetValue(vendorId, out var v)) return null;
        return new VendorPage(v.Vendor + " drivers", $"Official {v.Vendor} download page — your PC has {v.Vendor} hardware (for example {deviceName})", v.Url);
    }

    // AMD-chipset boards (vs Intel) for ASRock's per-chip page path
    private static readonly string[] AmdBoards = { "A320", "A520", "A620", "B350", "B450", "B550", "B650", "B840", "B850", "X370", "X470", "X570", "X670", "X870", "TRX", "WRX", "A68", "A78", "A88", "A55", "970", "990" };

    /// <summary>Board maker's own support page for the exact board in THIS machine (WMI), plus a generic
    /// system-vendor page by family. Official URLs only; null when there is no honest page to point at.</summary>
    public static VendorPage? ForBoard(MachineInfo m)
    {
        // Escapes the name for use in a URL; a space becomes %20 and "/" becomes %2F, so the name
        // stays one path segment or query value.
        static string Q(string s) => Uri.EscapeDataString(s);
        var maker = (m.Manufacturer ?? "").ToLowerInvariant();

        var board = (m.BoardId ?? "").Trim();
        var model = (m.Model ?? "").Trim();
        // The board id is preferred when it is longer than three characters and is not the
        // placeholder "Base Board"; otherwise the model is used. For example, board "Base Board"
        // with model "X570-P" gives "X570-P".
        string name = !string.IsNullOrWhiteSpace(board) && board.Length > 3
                      && !board.Equals("Base Board", StringComparison.OrdinalIgnoreCase) ? board : model;
        if (name.Length == 0) return null;

        // The maker tests run in order and the first matching substring wins; the first four
        // branches build per-model URLs from name.
        if (maker.Contains("asrock"))
        {
            // The chipset is chosen by prefix: "B550M Pro4" starts with "B550", so "AMD"; "Z790
            // Pro" matches no entry and falls back to "Intel".
            string chipset = AmdBoards.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ? "AMD" : "Intel";
            return new VendorPage("ASRock — " + name, "Official ASRock support page for this board",
                $"https://www.asrock.com/mb/{chipset}/{Q(name)}/index.asp#Download");
        }
        if (maker.Contains("asus"))
            return new VendorPage("ASUS — " + name, "Official ASUS driver download for this model",
                "https://www.asus.com/supportonly/" + Q(name) + "/helpdesk_download/");
        if (maker.Contains("micro-star") || maker.Contains("msi"))
            return new VendorPage("MSI — " + name, "Official MSI search for this model", "https://www.msi.com/search/" + Q(name));
        if (maker.Contains("gigabyte"))
            return new VendorPage("Gigabyte — " + name, "Official Gigabyte search for this model", "https://www.gigabyte.com/Search?kw=" + Q(name));
        // From here on, titles use the model rather than name, and each URL is a general support
        // page for the maker, not one for this model.
        if (maker.Contains("acer"))
            return new VendorPage("Acer — " + model, "Official Acer drivers and manuals", "https://www.acer.com/support/drivers-and-manuals");
        if (maker.Contains("samsung"))
            return new VendorPage("Samsung — " + model, "Official Samsung PC support", "https://www.samsung.com/support/");
        if (maker.Contains("toshiba") || maker.Contains("dynabook"))
            return new VendorPage("Dynabook / Toshiba — " + model, "Official Dynabook (Toshiba) support", "https://support.dynabook.com/");
        if (maker.Contains("fujitsu"))
            return new VendorPage("Fujitsu — " + model, "Official Fujitsu support", "https://support.ts.fujitsu.com/");
        if (maker.Contains("microsoft"))
            return new VendorPage("Microsoft Surface — " + model, "Official Surface drivers and firmware", "https://support.microsoft.com/surface/download-drivers-and-firmware-for-surface-09bb2e09-2a4b-cb69-0951-078a7739e120");
        if (maker.Contains("sony") || maker.Contains("vaio"))
            return new VendorPage("VAIO / Sony — " + model, "Official VAIO support", "https://us.vaio.com/support/");
        if (maker.Contains("medion"))
            return new VendorPage("Medion — " + model, "Official Medion service", "https://www.medion.com/en/service/start/");
        if (maker.Contains("packard") || maker.Contains("emachines") || maker.Contains("gateway"))
            return new VendorPage("Acer group — " + model, "Official Acer drivers and manuals", "https://www.acer.com/support/drivers-and-manuals");

        // An unlisted maker gives null even when a name was found.
        return null;
    }
}
