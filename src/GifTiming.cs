/*
 * Rewrites a GIF so it loops endlessly with one fixed frame timing. It copies the header with its
 * signature forced to GIF89a, inserts a looping application extension, then streams the blocks,
 * dropping each original graphic control extension and writing a fixed one before every image.
 */
using System.IO;
namespace Coastal;
internal static class GifTiming
{
	internal static void Save(byte[] source, string output)
	{
		using var input = new BinaryReader(new MemoryStream(source));
		using var file = new BinaryWriter(File.Create(output));
		var logicalScreen = input.ReadBytes(13);
		System.Text.Encoding.ASCII.GetBytes("GIF89a").CopyTo(logicalScreen, 0);
		file.Write(logicalScreen);
		// Bit 7 flags a global color table of 3·2^(n+1) bytes, n being the low three bits, so
		// packed 0xF7 gives 3·256 = 768 bytes.
		if ((logicalScreen[10] & 128) != 0)
		{
			file.Write(input.ReadBytes(3 * (1 << ((logicalScreen[10] & 7) + 1))));
		}
		file.Write([33, 255, 11]);
		file.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"));
		file.Write([3, 1, 0, 0, 0]);
		while (input.BaseStream.Position < input.BaseStream.Length)
		{
			var introducer = input.ReadByte();
			switch (introducer)
			{
				case 0x3B:
					file.Write(introducer);
					return;
				case 0x21:
					var label = input.ReadByte();
					var controlExtension = label == 0xF9;
					if (!controlExtension)
					{
						file.Write(introducer);
						file.Write(label);
					}
					CopyBlocks(input, file, !controlExtension);
					break;
				case 0x2C:
					// The inserted control block sets disposal to restore-to-background and a
					// delay of 15 hundredths of a second.
					file.Write([0x21, 0xF9, 4, 0x08, 0x0F, 0, 0, 0, 0x2C]);
					var image = input.ReadBytes(9);
					file.Write(image);
					if ((image[8] & 128) != 0)
					{
						file.Write(input.ReadBytes(3 * (1 << ((image[8] & 7) + 1))));
					}
					file.Write(input.ReadByte());
					CopyBlocks(input, file, true);
					break;
				default:
					throw new InvalidDataException("Unexpected GIF block.");
			}
		}
	}
	/// <summary>
	/// Walks length-prefixed sub-blocks up to the zero terminator, copying them, terminator
	/// included, only when keep is set.
	/// </summary>
	private static void CopyBlocks(BinaryReader input, BinaryWriter output, bool keep)
	{
		for (;;)
		{
			var size = input.ReadByte();
			if (keep)
			{
				output.Write(size);
			}
			if (size == 0)
			{
				return;
			}
			var data = input.ReadBytes(size);
			if (keep)
			{
				output.Write(data);
			}
		}
	}
}
