namespace RainCleaner.Core.Network;

/// <summary>What the scan measured about the connection.</summary>
public sealed class NetworkReading
{
    public string Adapter { get; init; } = "";
    public string? Gateway { get; init; }
    public string? CurrentDns { get; init; }
    /// <summary>Round trip to the gateway. Slow here means the problem is the local network.</summary>
    public double? GatewayMs { get; init; }
    /// <summary>Round trip to a public host, through the gateway.</summary>
    public double? InternetMs { get; init; }
    /// <summary>Spread of the repeated pings, in ms.</summary>
    public double? Jitter { get; init; }
    /// <summary>
    /// Bits per second as the adapter reports it; null when it reports nothing above zero.
    /// </summary>
    public long? LinkSpeedBps { get; init; }
    /// <summary>
    /// Empty when the DNS race was skipped, and ordered fastest first otherwise.
    /// </summary>
    public IReadOnlyList<DnsResult> Dns { get; init; } = Array.Empty<DnsResult>();
}

/// <summary>One DNS server asked the same questions, ranked by how long the answers took.</summary>
public sealed class DnsResult
{
    public required string Name { get; init; }
    public required string Address { get; init; }
    /// <summary>
    /// Null when the resolver answered none of its questions. Answered counts only the replies that
    /// echoed the query's id.
    /// </summary>
    public double? MedianMs { get; init; }
    public int Answered { get; init; }
    public int Asked { get; init; }
    /// <summary>Whether this is the resolver the connection is already using.</summary>
    public bool IsCurrent { get; init; }
}

/// <summary>A change Windows can make to a connection. Some are settings to measure and report,
/// some are what a recommendation looks like. The card says which.</summary>
public sealed class NetTweak
{
    public required string Id { get; init; }
    public required bool Applied { get; init; }
    public required bool Worthwhile { get; init; }
    public string Detail { get; init; } = "";
    public bool Measurable { get; init; }
    /// <summary>
    /// Follows from Measurable, so in Advice only the DNS card is marked measured.
    /// </summary>
    public EvidenceTag Evidence => Measurable ? EvidenceTag.Measured : EvidenceTag.Advice;
}
