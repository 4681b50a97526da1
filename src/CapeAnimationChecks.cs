/*
 * Renders every frame of each artwork cape at 160×272 and checks the frames. Listed ids must have
 * exactly one frame and all others more than one. All frames must differ by SHA-256, and an
 * animation's frame at index frames must match frame 0. Each cape gets a PNG sheet, and a summary
 * is written to results.json.
 */
namespace Coastal;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

static class CapeAnimationChecks {
 internal static int Run(string folder) {
  Directory.CreateDirectory(folder);var records=new List<object>();var coordinated=new[]{"art-nebulus","art-space-7","art-space-10","art-space-14","art-space-21","art-space-23"};
  // Sheet frames are 0, frames/4, frames/2 and 3·frames/4, placed at slot frame/(frames/4). With
  // 24 frames, frames 0, 6, 12 and 18 land at x 0, 160, 320 and 480. Single-frame capes always use
  // slot 0, which avoids dividing by frames/4 = 0.
  foreach(var id in ArtworkCapes.Ids){int frames=ArtworkCapes.Frames(id);bool isCoordinated=coordinated.Contains(id);if(frames==1!=isCoordinated)throw new InvalidDataException("Incorrect animation classification: "+id);var hashes=new HashSet<string>();var sheet=new DrawingVisual();using(var context=sheet.RenderOpen()){for(int frame=0;frame<frames;frame++){var bitmap=ArtworkCapes.Panel(id,frame);var pixels=new byte[160*272*4];bitmap.CopyPixels(pixels,160*4,0);hashes.Add(Convert.ToHexString(SHA256.HashData(pixels)));if(frame==0||frame==frames/4||frame==frames/2||frame==frames*3/4)context.DrawImage(bitmap,new Rect((isCoordinated?0:frame/(frames/4))*160,0,160,272));}}if(hashes.Count!=frames)throw new InvalidDataException($"Repeated frames: {id} ({hashes.Count}/{frames})");if(!isCoordinated){var first=ArtworkCapes.Panel(id,0);var last=ArtworkCapes.Panel(id,frames);var a=new byte[160*272*4];var b=new byte[a.Length];first.CopyPixels(a,160*4,0);last.CopyPixels(b,160*4,0);if(!a.SequenceEqual(b))throw new InvalidDataException("Loop mismatch: "+id);}
   // The width matches the sheet: 640 for four panels, 160 for one.
   var target=new RenderTargetBitmap(isCoordinated?160:640,272,96,96,PixelFormats.Pbgra32);target.Render(sheet);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(target));using(var stream=File.Create(Path.Combine(folder,id+".png")))encoder.Save(stream);
   records.Add(new{id,frames,uniqueFrames=hashes.Count,sheet=isCoordinated});}
  // Returns 0 only after every cape passes; any failed check throws before results.json is
  // written.
  File.WriteAllText(Path.Combine(folder,"results.json"),JsonSerializer.Serialize(records,new JsonSerializerOptions{WriteIndented=true}));return 0;
 }
}
