using System.Net;
using System.Net.Sockets;
using RainCleaner.Core.Network;

namespace BridaZo.Tests;

[Collection("StandIn")]
public class InternetTunerTests
{
    /// <summary>A DNS server on port 53 of a loopback address that echoes each query after a delay, its id spoilt when asked.</summary>
    private static UdpClient Responder(string address, int delayMs, bool wrongId = false)
    {
        // Each responder binds its own loopback address, so several can use port 53 at once.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 53));
        // The loop runs until the test's using disposes the client. Disposal makes the pending
        // receive throw, and both exception types end the task quietly.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var query = await udp.ReceiveAsync();
                    await Task.Delay(delayMs);
                    // In DNS the first two bytes are the query id, so flipping the first byte
                    // makes the reply no longer match its query.
                    if (wrongId) query.Buffer[0] ^= 0xFF;
                    // The reply is the query's own bytes sent back to the asker.
                    await udp.SendAsync(query.Buffer, query.Buffer.Length, query.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        });
        return udp;
    }

    [Fact]
    public void Race_ranks_resolvers_by_median_and_puts_the_silent_last()
    {
        using var fast = Responder("127.0.0.77", 0);
        using var slow = Responder("127.0.0.78", 60);
        using var forged = Responder("127.0.0.79", 0, wrongId: true);

        // Nothing listens on the fourth address, so that resolver never answers. The current
        // resolver is marked by its address.
        var results = DnsProbe.Race([("silent", "127.0.0.80"), ("slow", "127.0.0.78"), ("forged", "127.0.0.79"), ("fast", "127.0.0.77")],
            current: "127.0.0.78", timeoutMs: 1000);

        // Answered resolvers come first, ordered by median time. The two unanswered ones follow in
        // the order given, and replies with a wrong id are expected to count as unanswered.
        Assert.Equal(["fast", "slow", "silent", "forged"], results.Select(r => r.Name));
        Assert.Equal([5, 5, 0, 0], results.Select(r => r.Answered));
        Assert.All(results, r => Assert.Equal(5, r.Asked));
        Assert.True(results[1].MedianMs >= 50); // the 60 ms delay runs on a coarse clock that may end it a few ms early
        Assert.Equal([null, null], results.Skip(2).Select(r => r.MedianMs));
        Assert.Equal([false, true, false, false], results.Select(r => r.IsCurrent));
    }

    /// <summary>
    /// A gain of 30 − 22 = 8 ms is worthwhile, but 29.9 − 22 = 7.9 is not, though both show as 30
    /// ms. With no current time the card names only the best resolver.
    /// </summary>
    [Theory]
    [InlineData(30.0, 22.0, true, "30 ms → Fast 22 ms")]
    [InlineData(29.9, 22.0, false, "30 ms → Fast 22 ms")]
    [InlineData(null, 22.0, false, "Fast 22 ms")]
    public void The_dns_card_is_worthwhile_from_a_gain_of_8_ms(double? currentMs, double? bestMs, bool worthwhile, string detail)
    {
        var reading = new NetworkReading
        {
            Dns = [new DnsResult { Name = "Fast", Address = "10.0.0.1", MedianMs = bestMs },
                   new DnsResult { Name = "current", Address = "10.0.0.2", MedianMs = currentMs, IsCurrent = true }],
        };

        var card = new InternetTuner().Advice(reading).Single(t => t.Id == "net.tweak.dns");

        Assert.Equal((worthwhile, detail), (card.Worthwhile, card.Detail));
    }

    [Fact]
    public void Throttling_is_turned_off_in_the_registry_and_put_back_as_it_was()
    {
        var machine = new StandInMachine();
        machine.Enter();
        // Removes any network state saved by an earlier run, so the test starts without one.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RainCleaner", "network-state.json"));
        try
        {
            var tuner = new InternetTuner();
            string Index() => File.ReadAllLines(Path.Combine(machine.Folder, "registry.reg")).Single(l => l.StartsWith("\"NetworkThrottlingIndex\""));
            var reading = new NetworkReading();

            Assert.True(tuner.ApplyThrottle());
            Assert.Equal("\"NetworkThrottlingIndex\"=dword:ffffffff", Index());
            Assert.True(tuner.Advice(reading).Single(t => t.Id == "net.tweak.throttle").Applied);

            Assert.True(tuner.RevertThrottle());
            // After the revert the value is back to 0x0a, and a second revert returns false.
            Assert.Equal("\"NetworkThrottlingIndex\"=dword:0000000a", Index());
            Assert.False(tuner.RevertThrottle());
        }
        finally { StandInMachine.Leave(); }
    }
}
