using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Coastal.Tests;

public sealed class BedrockQueryTests
{
    static readonly byte[] Magic = Convert.FromHexString("00FFFF00FEFEFEFEFDFDFDFD12345678");

    [Fact]
    public async Task MeasureSkipsRepliesThatDoNotAnswerItsRequest()
    {
        // Port 0 lets the system pick a free loopback port.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        var responder = Task.Run(async () =>
        {
            var request = await server.ReceiveAsync(cancel.Token);
            var sent = request.Buffer;
            // A request is 33 bytes: id 1, 8 bytes echoed back at 1, then Magic at 9.
            Assert.Equal(33, sent.Length);
            Assert.Equal(1, sent[0]);
            Assert.Equal(Magic, sent[9..25]);
            byte[] Pong()
            {
                var pong = new byte[40];
                pong[0] = 0x1C;
                sent.AsSpan(1, 8).CopyTo(pong.AsSpan(1));
                Magic.CopyTo(pong, 17);
                pong[34] = 5;
                return pong;
            }
            // Each copy differs from a good pong in one place, and Measure must skip all three.
            byte[] stale = Pong(), wrongMagic = Pong(), overlong = Pong();
            stale[1] ^= 1;
            wrongMagic[20] ^= 1;
            overlong[34] = 6;
            foreach (var reply in new[] { stale, wrongMagic, overlong })
                await server.SendAsync(reply, request.RemoteEndPoint, cancel.Token);
            // The matching reply comes late, so a measurement that took an earlier one is short.
            await Task.Delay(300, cancel.Token);
            await server.SendAsync(Pong(), request.RemoteEndPoint, cancel.Token);
        });
        // The good reply arrives 300 ms after the request, so a reading under 250 ms means a bad
        // reply was taken.
        Assert.InRange(await BedrockQuery.Measure("127.0.0.1", port, cancel.Token), 250, 5000);
        await responder;

        // With no reply the query waits until its token ends it.
        using var silent = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BedrockQuery.Measure("127.0.0.1", port, silent.Token));
    }
}
