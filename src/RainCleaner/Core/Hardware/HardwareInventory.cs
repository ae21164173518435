using System.IO;
using System.Management;

namespace RainCleaner.Core.Hardware;

/// <summary>
/// The running computer's hardware, read from WMI. Informational only: nothing here is
/// service maintenance and nothing is a candidate for the cleaner. Every query is wrapped
/// because WMI providers fail per class and the inventory must degrade to fewer facts.
/// </summary>
public sealed class HardwareInventory
{
    /// <summary>Used space above this percentage raises a warning.</summary>
    public const int CapacityWarnUsedPercent = 90;

    /// <summary>Free space below this many bytes raises a warning.</summary>
    public const long CapacityWarnFreeBytes = 10L * 1024 * 1024 * 1024;

    /// <summary>
    /// Each step appends its own rows, so this order is the display order; a step whose queries
    /// fail only contributes fewer rows.
    /// </summary>
    public static IReadOnlyList<Part> Read()
    {
        var parts = new List<Part>();
        Cpu(parts);
        Motherboard(parts);
        Memory(parts);
        Graphics(parts);
        Storage(parts);
        Network(parts);
        Battery(parts);
        Temperatures(parts);
        Capacity(parts);
        return parts;
    }

    private static void Cpu(List<Part> parts)
    {
        foreach (var o in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer, SocketDesignation FROM Win32_Processor"))
        {
            var cores = Text(o, "NumberOfCores");
            var threads = Text(o, "NumberOfLogicalProcessors");
            var clock = Text(o, "MaxClockSpeed");
            parts.Add(new Part
            {
                Group = "hw.group.cpu",
                Name = Text(o, "Name").Trim(),
                Detail = $"{cores} cores · {threads} threads · {clock} MHz · socket {Text(o, "SocketDesignation")}",
            });
        }
    }

    private static void Motherboard(List<Part> parts)
    {
        foreach (var o in Query("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard"))
        {
            parts.Add(new Part
            {
                Group = "hw.group.board",
                Name = $"{Text(o, "Manufacturer")} {Text(o, "Product")}".Trim(),
            });
        }

        foreach (var o in Query("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
        {
            var date = WmiDate(Text(o, "ReleaseDate"));
            // Age in whole years, truncated: a firmware date 1,000 days ago gives 1000 / 365.25 =
            // 2.74, shown as 2 years old.
            var age = date is null ? "" : $" · {(int)((DateTime.Now - date.Value).TotalDays / 365.25)} years old";
            parts.Add(new Part
            {
                Group = "hw.group.board",
                Name = "BIOS " + Text(o, "SMBIOSBIOSVersion"),
                Detail = Text(o, "Manufacturer") + (date is null ? "" : $" · {date:yyyy-MM-dd}") + age,
            });
        }
    }

    private static void Memory(List<Part> parts)
    {
        long total = 0;
        int slots = 0;
        foreach (var o in Query("SELECT Capacity, Speed, Manufacturer, PartNumber, SMBIOSMemoryType, DeviceLocator FROM Win32_PhysicalMemory"))
        {
            slots++;
            total += Number(o, "Capacity");
            parts.Add(new Part
            {
                Group = "hw.group.memory",
                Name = RainEngine.FormatSize(Number(o, "Capacity")) + " " + MemoryType(Number(o, "SMBIOSMemoryType")),
                Detail = $"{Text(o, "Manufacturer").Trim()} {Text(o, "PartNumber").Trim()} · {Text(o, "Speed")} MHz · slot {Text(o, "DeviceLocator")}",
            });
        }

        // `MemoryDevices` is the number of slots on the board, so free slots are directly
        // observed.
        foreach (var o in Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
        {
            int devices = (int)Number(o, "MemoryDevices");
            if (devices > 0)
            {
                parts.Add(new Part
                {
                    Group = "hw.group.memory",
                    Name = RainEngine.FormatSize(total) + " in total",
                    Detail = $"{slots} of {devices} slots used",
                    NoteKey = slots < devices ? "hw.note.freeslot" : null,
                });
            }
        }
    }

    private static void Graphics(List<Part> parts)
    {
        foreach (var o in Query("SELECT Name, AdapterRAM, DriverVersion, DriverDate, VideoModeDescription FROM Win32_VideoController"))
        {
            long ram = Number(o, "AdapterRAM");
            var driverDate = WmiDate(Text(o, "DriverDate"));
            // 1095 days is about three years. An old driver gets a note but is never raised as a
            // warning.
            bool old = driverDate is not null && (DateTime.Now - driverDate.Value).TotalDays > 1095;
            parts.Add(new Part
            {
                Group = "hw.group.gpu",
                Name = Text(o, "Name"),
                Detail = (ram > 0 ? RainEngine.FormatSize(ram) + " · " : "")
                    + "driver " + Text(o, "DriverVersion")
                    + (driverDate is null ? "" : $" · {driverDate:yyyy-MM-dd}"),
                NoteKey = old ? "hw.note.olddriver" : null,
                IsWarning = false,
            });
        }
    }

    private static void Storage(List<Part> parts)
    {
        // Counters come from a separate query with its own timeout. A disk with no matching device
        // id gets null and is shown without counters.
        var counters = ReliabilityCounters();
        foreach (var o in Query(@"\\.\root\microsoft\windows\storage", "SELECT FriendlyName, MediaType, Size, HealthStatus, DeviceId, BusType FROM MSFT_PhysicalDisk"))
        {
            var kind = Number(o, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };
            long health = Number(o, "HealthStatus"); // 0 = healthy
            string deviceId = Text(o, "DeviceId");
            counters.TryGetValue(deviceId, out var c);
            int temperature = c?.TemperatureC ?? 0;
            parts.Add(new Part
            {
                Group = "hw.group.storage",
                Name = Text(o, "FriendlyName"),
                Detail = string.Join(" · ", new[]
                    {
                        RainEngine.FormatSize(Number(o, "Size")),
                        kind,
                        BusType(Number(o, "BusType")),
                    }.Where(x => x.Length > 0)),
                Reading = temperature > 0 ? temperature + " °C" : null,
                NoteKey = health != 0 ? "hw.note.diskhealth"
                    : temperature >= 60 ? "hw.note.diskhot"
                    : null,
                IsWarning = health != 0 || temperature >= 60,
                Evidence = temperature > 0 ? EvidenceTag.FromDevice : null,
            });
            // Every disk yields two rows: the summary above and this counters row. BusType 17
            // makes an NVMe drive count as solid state even when MediaType gives no kind.
            parts.Add(ReliabilityPart(Text(o, "FriendlyName"), c,
                isSolidState: kind == "SSD" || kind == "SCM" || Number(o, "BusType") == 17 /* NVMe */));
        }
    }

    /// <summary>
    /// The drive's reliability counters as an evidence-stamped row. Wear is only shown
    /// for solid-state drives.
    /// </summary>
    internal static Part ReliabilityPart(string diskName, DiskReliability? counters, bool isSolidState)
    {
        var figures = new List<string>();
        if (counters is not null)
        {
            if (counters.WearPercent is { } wear && isSolidState)
            {
                figures.Add($"wear {wear} %");
            }

            if (counters.PowerOnHours is { } hours)
            {
                figures.Add($"{hours:N0} h powered on");
            }

            if (counters.ReadErrorsTotal is { } readErrors)
            {
                figures.Add($"read errors {readErrors:N0}");
            }

            if (counters.WriteErrorsTotal is { } writeErrors)
            {
                figures.Add($"write errors {writeErrors:N0}");
            }
        }

        // With no usable counter, the row still appears, saying the drive reports none, so the
        // list never silently drops a disk.
        return figures.Count == 0
            ? new Part
            {
                Group = "hw.group.storage",
                Name = diskName,
                Detail = "",
                NoteKey = "hw.note.nocounters",
                Evidence = EvidenceTag.None,
            }
            : new Part
            {
                Group = "hw.group.storage",
                Name = diskName,
                Detail = string.Join(" · ", figures),
                NoteKey = "hw.note.reportedbydrive",
                Evidence = EvidenceTag.FromDevice,
            };
    }

    /// <summary>The drive's health counters, keyed by WMI device id.</summary>
    private static Dictionary<string, DiskReliability> ReliabilityCounters()
    {
        // Device ids match without regard to case. A repeated id keeps the last row read.
        var found = new Dictionary<string, DiskReliability>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in Query(@"\\.\root\microsoft\windows\storage",
            "SELECT DeviceId, Temperature, Wear, PowerOnHours, ReadErrorsTotal, WriteErrorsTotal FROM MSFT_StorageReliabilityCounter",
            TimeSpan.FromSeconds(8)))
        {
            found[Text(o, "DeviceId")] = FromRaw(
                NumberOrNull(o, "Temperature"),
                NumberOrNull(o, "Wear"),
                NumberOrNull(o, "PowerOnHours"),
                NumberOrNull(o, "ReadErrorsTotal"),
                NumberOrNull(o, "WriteErrorsTotal"));
        }

        return found;
    }

    /// <summary>
    /// Turns raw counter values into readings, dropping what is not a believable figure:
    /// a temperature outside a drive's operating range, wear outside a percentage, and
    /// negative counts. Anything dropped reads as "the drive does not report it".
    /// </summary>
    internal static DiskReliability FromRaw(long? temperature, long? wear,
        long? powerOnHours, long? readErrors, long? writeErrors) => new(
        temperature is > 0 and < 150 ? (int)temperature.Value : null,
        wear is >= 0 and <= 255 ? (int)wear.Value : null,
        powerOnHours is >= 0 ? powerOnHours : null,
        readErrors is >= 0 ? readErrors : null,
        writeErrors is >= 0 ? writeErrors : null);

    private static void Network(List<Part> parts)
    {
        foreach (var o in Query("SELECT Name, MACAddress, Speed, AdapterType FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND MACAddress IS NOT NULL"))
        {
            // Speed is in bits per second and divided with truncation: 54,000,000 shows as 54
            // Mbit/s. A zero speed falls back to the adapter type.
            long speed = Number(o, "Speed");
            parts.Add(new Part
            {
                Group = "hw.group.network",
                Name = Text(o, "Name"),
                Detail = speed > 0 ? $"{speed / 1_000_000} Mbit/s" : Text(o, "AdapterType"),
            });
        }
    }

    /// <summary>
    /// Battery state of a portable. Health is computed as full-charge capacity against the
    /// design capacity the battery declares for itself; cycle count is reported by the
    /// battery. Both are the driver's figures, not something RAIN measured.
    /// </summary>
    private static void Battery(List<Part> parts)
    {
        // Each query keeps only the last instance's value, and those figures are applied to every
        // Win32_Battery row below.
        long design = 0, full = 0;
        foreach (var o in Query(@"\\.\root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData"))
        {
            design = Number(o, "DesignedCapacity");
        }

        foreach (var o in Query(@"\\.\root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
        {
            full = Number(o, "FullChargedCapacity");
        }

        long? cycles = null;
        foreach (var o in Query(@"\\.\root\wmi", "SELECT CycleCount FROM BatteryCycleCount"))
        {
            cycles = NumberOrNull(o, "CycleCount");
        }

        foreach (var o in Query("SELECT Name, EstimatedChargeRemaining, DesignVoltage FROM Win32_Battery"))
        {
            // Wear is the share of design capacity lost: a 50,000 design against 40,000 full gives
            // 20, shown as 80%. A full charge above design gives a negative wear, which reads as
            // unknown, like a missing figure.
            int wear = design > 0 && full > 0 ? (int)(100 - full * 100.0 / design) : -1;
            parts.Add(new Part
            {
                Group = "hw.group.battery",
                Name = Text(o, "Name"),
                Detail = (wear >= 0
                        ? RainEngine.FormatSize(full * 1000) + " of " + RainEngine.FormatSize(design * 1000) + " original"
                        : "")
                    + CycleText(cycles),
                Reading = wear >= 0 ? $"{100 - wear}%" : Text(o, "EstimatedChargeRemaining") + "% charged",
                NoteKey = wear >= 30 ? "hw.note.batteryworn" : null,
                IsWarning = wear >= 30,
                Evidence = wear >= 0
                    ? EvidenceTag.Estimated(EvidenceSourceKind.DriverOrFirmware)
                    : EvidenceTag.FromWindows,
            });
        }
    }

    private static void Temperatures(List<Part> parts)
    {
        bool any = false;
        foreach (var o in Query(@"\\.\root\wmi", "SELECT CurrentTemperature, InstanceName FROM MSAcpi_ThermalZoneTemperature"))
        {
            // The ACPI reading is in tenths of a kelvin: 3031 gives 303.1 − 273.15 = 29.95,
            // rounded to 30 °C. A zero reading becomes −273 and is skipped.
            int celsius = (int)Math.Round(Number(o, "CurrentTemperature") / 10.0 - 273.15);
            if (celsius <= 0 || celsius > 150)
            {
                continue;
            }

            any = true;
            parts.Add(new Part
            {
                Group = "hw.group.temperature",
                Name = "hw.name.thermalzone",
                Detail = Text(o, "InstanceName"),
                Reading = celsius + " °C",
                NoteKey = celsius >= 85 ? "hw.note.hot" : null,
                IsWarning = celsius >= 85,
                Evidence = EvidenceTag.FromDevice,
            });
        }

        // A placeholder row keeps the group visible when no zone gave a believable reading.
        if (!any)
        {
            parts.Add(new Part
            {
                Group = "hw.group.temperature",
                Name = "hw.name.notemperature",
                NoteKey = "hw.note.notemperature",
                Evidence = EvidenceTag.None,
            });
        }
    }

    /// <summary>
    /// The battery's lifetime charge count, when the driver reports one. No quality
    /// threshold is attached to it. A zero or absent count reads as not reported.
    /// </summary>
    internal static string CycleText(long? cycles) =>
        cycles is null or <= 0 ? "" : $" · {cycles:N0} charge cycles";

    private static void Capacity(List<Part> parts)
    {
        // An unresolved system root leaves this empty, so no drive is flagged as the system drive.
        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // TotalSize above zero is required because CapacityPart divides by it.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || drive.TotalSize <= 0)
                {
                    continue;
                }

                bool isSystem = string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase);
                // A drive name such as "C:\" is shown as "C:".
                parts.Add(CapacityPart(drive.Name.TrimEnd('\\'), drive.TotalSize, drive.AvailableFreeSpace, isSystem));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// One drive's capacity row. A full ordinary data disk is not a finding for a cleaner;
    /// only a nearly-full system drive is, because that is where a cleaner's work lands.
    /// </summary>
    internal static Part CapacityPart(string name, long total, long free, bool isSystem)
    {
        // Requires total > 0. With 40 GB free of 500 GB, 100 − 8 = 92, which is above 90 and flags
        // the system drive. So does any system drive with less than 10 GiB free, whatever its
        // size.
        int usedPercent = (int)Math.Round(100 - free * 100.0 / total);
        bool tight = isSystem && (usedPercent > CapacityWarnUsedPercent || free < CapacityWarnFreeBytes);
        return new Part
        {
            Group = "hw.group.capacity",
            Name = name,
            Detail = RainEngine.FormatSize(free) + " free of " + RainEngine.FormatSize(total),
            Reading = usedPercent + "% used",
            NoteKey = tight ? "hw.note.capacitytight" : null,
            IsWarning = tight,
            Evidence = EvidenceTag.FromWindows,
        };
    }

    // ----------------------------------------------------------- WMI access

    private static List<ManagementBaseObject> Query(string wql) => Query(null, wql);

    private static List<ManagementBaseObject> Query(string? scope, string wql) =>
        Query(scope, wql, null);

    /// <summary>
    /// Runs one WQL query, optionally bounded by <paramref name="timeout"/>. The default
    /// management timeout is effectively unlimited, so a provider that stops answering
    /// would stall the whole inventory; a caller that wants a hard ceiling passes one.
    /// </summary>
    private static List<ManagementBaseObject> Query(string? scope, string wql, TimeSpan? timeout)
    {
        var list = new List<ManagementBaseObject>();
        try
        {
            using var search = scope is null
                ? new ManagementObjectSearcher(wql)
                : new ManagementObjectSearcher(scope, wql);
            if (timeout is { } t)
            {
                search.Options.Timeout = t;
            }

            // Rows read before a failure during enumeration stay in the list, so a caller may get
            // a partial result rather than none.
            using var collection = search.Get();
            foreach (var o in collection)
            {
                list.Add(o);
            }
        }
        catch
        {
            // One failing WMI provider must not cost the whole inventory.
        }

        return list;
    }

    private static string Text(ManagementBaseObject o, string name)
    {
        try
        {
            // Absent or unreadable properties become an empty string, so callers can concatenate
            // without null checks.
            return Convert.ToString(o[name]) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>A value reported as a number, or null when the provider does not report it.</summary>
    private static long? NumberOrNull(ManagementBaseObject o, string name)
    {
        try
        {
            return o[name] is null ? null : Convert.ToInt64(o[name]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Absent and unconvertible values both become 0. Callers treat 0 as "not reported", so use
    /// NumberOrNull where a real zero must stay distinct.
    /// </summary>
    private static long Number(ManagementBaseObject o, string name)
    {
        try
        {
            return o[name] is null ? 0 : Convert.ToInt64(o[name]);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// WMI dates are strings in <c>yyyyMMddHHmmss.ffffff±UUU</c>; the date part is
    /// enough for display and none of this is parsed as a point in local time.
    /// </summary>
    private static DateTime? WmiDate(string raw)
    {
        // Shorter strings, or a first eight characters that are not a valid calendar date, give
        // null, and callers then omit the date.
        if (raw.Length < 8)
        {
            return null;
        }

        return DateTime.TryParseExact(raw[..8], "yyyyMMdd", null,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>
    /// SMBIOS memory type codes. Any code not listed shows as plain "RAM".
    /// </summary>
    internal static string MemoryType(long code) => code switch
    {
        20 => "DDR",
        21 => "DDR2",
        24 => "DDR3",
        26 => "DDR4",
        34 => "DDR5",
        _ => "RAM",
    };

    /// <summary>
    /// An unlisted bus gives an empty string, which Storage filters out of the detail line.
    /// </summary>
    internal static string BusType(long code) => code switch
    {
        3 => "ATA",
        7 => "USB",
        8 => "RAID",
        11 => "SATA",
        17 => "NVMe",
        _ => "",
    };
}
