/*
 * Times one UDP request/response exchange: Measure resolves the host, sends a 33-byte probe and
 * returns the milliseconds until ValidPong accepts a reply.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Coastal;

static class BedrockQuery
{
    static readonly byte[] Magic = Convert.FromHexString("00FFFF00FEFEFEFEFDFDFDFD12345678");

    public static async Task<int> Measure(string host, int port, CancellationToken token)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, token);
        // Prefers IPv4; First throws if DNS returns no addresses.
        IPAddress address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        using UdpClient udp = new(address.AddressFamily); udp.Connect(address, port);
        // Probe layout: byte 0 is 0x01, bytes 1–8 and 25–32 are random, and bytes 9–24 hold Magic.
        byte[] packet = new byte[33]; packet[0] = 0x01; RandomNumberGenerator.Fill(packet.AsSpan(1, 8));
        Magic.CopyTo(packet, 9); RandomNumberGenerator.Fill(packet.AsSpan(25, 8));
        var clock = Stopwatch.StartNew();
        await udp.SendAsync(packet, token);
        UdpReceiveResult reply;
        // Datagrams that don't match are dropped; if no reply matches, only cancellation ends the
        // wait.
        do reply = await udp.ReceiveAsync(token); while (!ValidPong(reply.Buffer, packet));
        return Math.Max(1, (int)clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Accepts a reply that echoes request bytes 1–8, holds Magic at 17–32, and whose big-endian
    /// length at 33 fits within the remaining bytes.
    /// </summary>
    internal static bool ValidPong(byte[] reply, byte[] request)
        => reply.Length >= 35 && request.Length == 33 && reply[0] == 0x1c &&
           reply.AsSpan(1, 8).SequenceEqual(request.AsSpan(1, 8)) &&
           reply.AsSpan(17, 16).SequenceEqual(Magic) &&
           BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(33, 2)) <= reply.Length - 35;
}
