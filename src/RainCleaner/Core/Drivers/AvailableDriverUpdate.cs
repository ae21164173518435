/*
 * Holds one available driver update as init-only properties; the text fields default to empty, and
 * the driver date may be null.
 */
using System.Management;
using RainCleaner.Core.History;

namespace RainCleaner.Core.Drivers;

public sealed class AvailableDriverUpdate
{
    public string Title { get; init; } = "";
    public string DriverModel { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string UpdateId { get; init; } = "";
    public DateTime? DriverDate { get; init; }
    public long SizeBytes { get; init; }
}
