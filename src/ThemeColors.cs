/*
 * Turns a profile's two theme colours into the HUD background brush, and repairs colour and
 * watermark settings in place. Colours must be #RRGGBB and, for the theme, light enough; accents
 * may instead be one of three names.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;
namespace Coastal;
internal static class ThemeColors
{
  internal static Brush Background(HudProfile p)
  {
    Color a=(Color)ColorConverter.ConvertFromString(p.ThemeTop),b=(Color)ColorConverter.ConvertFromString(p.ThemeBottom);
    // The comparison is case-sensitive; only the exact default pair gets the three-stop diagonal
    // gradient, and anything else gets a two-stop gradient at 80 degrees.
    if(p.ThemeTop!="#7EC8F8"||p.ThemeBottom!="#91BECD")return new LinearGradientBrush(a,b,80);
    var stops=new GradientStopCollection{new GradientStop(a,0),new GradientStop(Color.FromRgb(190,226,241),.48),new GradientStop(b,1)};
    return new LinearGradientBrush(stops,new(0,0),new(.2,1));
  }
  internal static bool Valid(string? value)=>value is not null&&Regex.IsMatch(value,"\\A#[0-9a-fA-F]{6}\\z");
  internal static bool Light(string? value)
  {
    if(!Valid(value))return false;
    var c=(Color)ColorConverter.ConvertFromString(value)!;
    // Rec. 709 luma weights: #7EC8F8 gives (26.79+143.04+17.91)/255 ≈ 0.736, which clears 0.55.
    return(.2126*c.R+.7152*c.G+.0722*c.B)/255>=.55;
  }
  internal static bool ValidAccent(string? value)=>value is "Coastal blue" or "White" or "Mint"||Valid(value);
  internal static void Normalize(HudProfile p)
  {
    if(!Light(p.ThemeTop))p.ThemeTop="#7EC8F8";
    if(!Light(p.ThemeBottom))p.ThemeBottom="#91BECD";
    if(!ValidAccent(p.Accent))p.Accent="Coastal blue";
    if(p.CrosshairColor is not null&&!ValidAccent(p.CrosshairColor))p.CrosshairColor=null;
    foreach(var item in p.Items.Values)if(item is not null&&item.Accent is not null&&!ValidAccent(item.Accent))item.Accent=null;
    p.WatermarkText??="Coastal Client";
    if(p.WatermarkText.Length>64)p.WatermarkText=p.WatermarkText[..64];
  }
}
