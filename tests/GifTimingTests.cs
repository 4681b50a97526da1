using System.Text;
using Xunit;

namespace Coastal.Tests;

public sealed class GifTimingTests
{
    static readonly byte[] Screen = [1, 0, 1, 0, 0x80, 0, 0], Colors = [0, 0, 0, 255, 255, 255], Pixels = [2, 2, 0x44, 1, 0];
    static readonly byte[] Plain = [0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0], Local = [0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0x80];
    static readonly byte[] Comment = [0x21, 0xFE, 3, (byte)'a', (byte)'b', (byte)'c', 0];

    static byte[] Join(params byte[][] parts) => [.. parts.SelectMany(p => p)];

    [Fact]
    public void EveryFrameGetsTheFixedDelayAndTheAnimationLoops()
    {
        var source = Join("GIF87a"u8.ToArray(), Screen, Colors, [0x21, 0xF9, 4, 5, 100, 0, 1, 0], Plain, Pixels,
            Comment, Local, Colors, Pixels, [0x3B]);
        byte[] control = [0x21, 0xF9, 4, 0x08, 0x0F, 0, 0, 0];
        var expected = Join("GIF89a"u8.ToArray(), Screen, Colors, [0x21, 0xFF, 11], Encoding.ASCII.GetBytes("NETSCAPE2.0"), [3, 1, 0, 0, 0],
            control, Plain, Pixels, Comment, control, Local, Colors, Pixels, [0x3B]);
        var output = Path.GetTempFileName();
        try
        {
            GifTiming.Save(source, output);
            Assert.Equal(expected, File.ReadAllBytes(output));
            Assert.Throws<InvalidDataException>(() => GifTiming.Save(Join("GIF89a"u8.ToArray(), Screen, Colors, [0x99]), output));
        }
        finally { File.Delete(output); }
    }
}
