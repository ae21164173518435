using RainCleaner.Core;

namespace RainCleaner.Core.Doctor;

/// <summary>Timeline Source — one place to read the machine's story. Adding a new kind of fact
///      is a new <see cref="ITimelineSource"/>, like <see cref="RainCleaner.Core.Scanning.IScanner"/>,
///      except that this one reads from a starting point in time.</summary>
public interface ITimelineSource
{
    /// <summary>Name of the source.</summary>
    string Id { get; }

    /// <summary>Events on or after <paramref name="since"/>.</summary>
    SourceResult Read(DateTimeOffset since, CancellationToken cancellation);
}
