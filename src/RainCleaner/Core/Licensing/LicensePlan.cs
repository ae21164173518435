namespace RainCleaner.Core.Licensing;

/// <summary>
/// Two license plans; an unset LicensePlan value equals Free.
/// </summary>
public enum LicensePlan { Free, Pro }
