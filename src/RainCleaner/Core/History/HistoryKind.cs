using RainCleaner.Core;
using System.Text.Json.Serialization;

namespace RainCleaner.Core.History;

/// <summary>What kind of work was recorded.</summary>
public enum HistoryKind
{
    /// <summary>RainCleaner cleaned something up.</summary>
    Clean,

    /// <summary>Changed the DNS server.</summary>
    DnsChange,

    /// <summary>Raised the network throughput.</summary>
    NetTweak,

    /// <summary>Boost turned on or off.</summary>
    Boost,

    /// <summary>The driver helper installed a driver for a specific device.</summary>
    DriverInstall,

    /// <summary>Startup turned something on or off.</summary>
    StartupChange,

    /// <summary>Uninstalled a program.</summary>
    Uninstall,

    /// <summary>What the user agreed to do in Shield: closed a process, cleared a folder.</summary>
    ShieldAction,

    /// <summary>Installed a program.</summary>
    SoftwareInstall,

    /// <summary>Disk maintenance was run.</summary>
    DiskMaintenance,
}

/// <summary>Outcome of a record.</summary>
public enum HistoryOutcome { Ok, Partial, Failed }

/// <summary>Whether the recorded action can be undone: Yes, No or Partial.</summary>
public enum Reversibility { Yes, No, Partial }
