using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Coastal;

/// <summary>
/// Puts the art capes the account may use into the session pack, one PNG per frame in
/// coastal_cosmetics/&lt;id&gt;/, and removes that folder again when the session ends.
/// </summary>
internal static class CosmeticPack
{
    private static string Folder(string packRoot) => Path.Combine(packRoot, "coastal_cosmetics");

    internal static void Prepare(string packRoot)
    {
        // Starting empty drops capes whose access has lapsed since the last session.
        Cleanup(packRoot);
        foreach (var id in ArtworkCapes.Ids.Where(ClientCosmetics.HasAccess))
        {
            Write(Path.Combine(Folder(packRoot), id), id);
        }
    }

    internal static void Cleanup(string packRoot)
    {
        var folder = Folder(packRoot);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    // Kept out of line so that deciding access loads no WPF type; only drawing does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Write(string folder, string id)
    {
        Directory.CreateDirectory(folder);
        for (int frame = 0; frame < ArtworkCapes.Frames(id); frame++)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ArtworkCapes.Panel(id, frame)));
            using var file = File.Create(Path.Combine(folder, frame + ".png"));
            encoder.Save(file);
        }
    }
}
