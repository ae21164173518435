namespace RainCleaner.Core.Doctor;

/// <summary>One dated fact from one source. A neighbour's time is ordering, not cause.</summary>
/// <param name="Subject">The process, service or driver. Events are grouped by it.</param>
/// <param name="Detail">What happened, using the event's own words rather than a summary.</param>
/// <param name="Provider">Who recorded it.</param>
/// <param name="EventId">The record's own id - the citation - when one exists.</param>
/// <param name="RawRef">The record or file it came from, so it can be copied out whole.</param>
public sealed record TimelineEvent(
    DateTimeOffset When,
    TimelineCategory Category,
    string Subject,
    string Detail,
    string Provider,
    int? EventId,
    string RawRef,
    EvidenceTag Evidence);
