namespace RainCleaner.Core;

/// <summary>How firmly a statement is backed.</summary>
public enum EvidenceLevel { Direct, Inferred, Recommendation, NoData }

/// <summary>Where a piece of evidence came from.</summary>
public enum EvidenceSourceKind { RainCleanerMeasurement, WindowsApi, DriverOrFirmware, VendorMetadata }
