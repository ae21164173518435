using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RainCleaner.Core.Network;

/// <summary>Tests DNS servers by asking them ordinary questions over UDP and timing the reply.</summary>
public static class DnsProbe
{
    public static readonly (string Name, string Address)[] Known =
    {
        ("Cloudflare", "1.1.1.1"), ("Google", "8.8.8.8"), ("Quad9", "9.9.9.9"),
        ("OpenDNS", "208.67.222.222"), ("AdGuard", "94.140.14.14"),
    };

    /// <summary>
    /// Every resolver gets the same five names, so Asked is always 5 and medians compare like with
    /// like.
    /// </summary>
    private static readonly string[] Questions = { "www.google.com", "www.microsoft.com", "cloudflare.com", "youtube.com", "github.com" };

    /// <summary>Ask every resolver the same questions and rank them by median reply time.</summary>
    public static IReadOnlyList<DnsResult> Race(IEnumerable<(string Name, string Address)> resolvers, string? current = null, int timeoutMs = 900)
    {
        var results = new List<DnsResult>();
        // Resolvers are asked one after another, so one that never answers costs up to 5 × 900 ms
        // = 4.5 s before the next starts.
        foreach (var (name, address) in resolvers)
        {
            var times = new List<double>();
            foreach (var question in Questions)
            {
                var ms = Ask(address, question, timeoutMs);
                if (ms is null) continue;
                times.Add(ms.Value);
            }
            // After sorting, the median is the element at Count / 2, which is the upper middle for
            // even counts: replies of 10, 12, 15 and 30 ms give 15.
            times.Sort();
            results.Add(new DnsResult
            {
                Name = name, Address = address,
                MedianMs = times.Count == 0 ? null : times[times.Count / 2],
                Answered = times.Count, Asked = Questions.Length,
                IsCurrent = current is not null && string.Equals(current, address, StringComparison.Ordinal),
            });
        }
        // Resolvers with no reply sort after every measured one.
        return results.OrderBy(r => r.MedianMs ?? double.MaxValue).ToList();
    }

    /// <summary>One UDP round trip. Returns null when nothing answered or the answer was not ours.</summary>
    private static double? Ask(string resolver, string name, int timeoutMs)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            {
                ReceiveTimeout = timeoutMs,
                SendTimeout = timeoutMs,
            };

            var query = Query(name);
            // Only IPv4 literals work here, because Parse throws on a host name and the socket is
            // IPv4; either failure lands in the catch as null.
            var target = new IPEndPoint(IPAddress.Parse(resolver), 53);

            var stopwatch = Stopwatch.StartNew();
            socket.SendTo(query, target);

            // 512 bytes is the classic UDP DNS limit, and 12 is the size of the fixed header.
            var buffer = new byte[512];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            var length = socket.ReceiveFrom(buffer, ref from);
            stopwatch.Stop();

            // The answer has to echo the transaction id, otherwise it belongs to someone else's query
            // (something was reflected, or an old packet arrived late) and cannot be used.
            if (length < 12) return null;
            if (buffer[0] != query[0] || buffer[1] != query[1]) return null;

            return stopwatch.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // Timed out or unreachable. The resolver simply scores nothing; we never want one
            // unreachable server to stop the others being judged.
            return null;
        }
    }

    /// <summary>A standard query for an A record. Built by hand: the system's name resolution always
    /// goes to the configured servers, which is the one thing this must not use.</summary>
    private static byte[] Query(string name)
    {
        // The upper bound of Next is exclusive, so the id runs from 1 to 65534.
        var id = (ushort)Random.Shared.Next(1, ushort.MaxValue);
        var message = new List<byte>
        {
            (byte)(id >> 8), (byte)(id & 0xFF),
            1, 0,                 // recursion desired
            0, 1,                 // one question
            0, 0, 0, 0, 0, 0,     // no answers in our own question
        };

        // Each label is written as a length byte and then its text, and the zero byte ends the
        // name: "github.com" becomes 6 github 3 com 0.
        foreach (var label in name.Split('.'))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }
        message.Add(0);
        message.AddRange(new byte[] { 0, 1, 0, 1 }); // type A, class IN
        return message.ToArray();
    }
}
