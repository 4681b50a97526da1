using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Coastal;

internal static class Storage
{
    /// <summary>Options for the client's own JSON files; they read what the default serializer writes.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}

/// <summary>
/// Fonts imported in the HUD editor. Each is copied into Folder under a random name, and items
/// store only that name.
/// </summary>
internal static class LocalFonts
{
    internal static string Folder => Path.Combine(Settings.Folder, "Fonts");

    /// <summary>"Mono" is Consolas and "Imported" the item's font file; anything else, or a missing file, is the classic UI font.</summary>
    internal static FontFamily Resolve(HudItem item)
    {
        if (item.Font == "Mono") return new FontFamily("Consolas");
        if (item.Font == "Imported" && item.ImportedFont is { Length: > 0 } name)
        {
            var file = Path.Combine(Folder, name);
            if (File.Exists(file) && Fonts.GetFontFamilies(new Uri(file)).FirstOrDefault() is { } imported) return imported;
        }
        return SystemFonts.MessageFontFamily;
    }
}
