/*
 * Builds a fixed catalog of cape designs by pairing every palette with every pattern. Each design
 * renders as a 64x32 texture whose tile comes from a per-pattern pixel mask, and the catalog can
 * export a grid sheet that checks all rendered textures differ. A separate cache hands out a
 * preview frame array per design id. It decodes at most two ids at once and trims finished entries
 * by least recent use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Coastal;
internal record CapeDesign(string Id, string Name, int Pattern, Color Base, Color Accent);
internal static class CapeCatalog{
 internal static readonly string[] Patterns=["Tide","Chevron","Diamond","Crown","Anchor","Lightning","Horizon","Cross","Checker","Stripes","Mountain","Orbit","Rune","Wings","Flame","Frost","Starfall","Circuit","Trident","Harbor"];
 private static readonly(string Name,uint Base,uint Accent)[] Palettes=[("Ocean",0x123D67,0x82DFFF),("Ember",0x481B26,0xFFAA55),("Amethyst",0x342053,0xD6A0FF),("Mint",0x123F3D,0x95FFD1),("Rose",0x4C233D,0xFFA8CA),("Gold",0x3E321C,0xFFE08A),("Arctic",0x2E485D,0xE6FAFF),("Crimson",0x3F1421,0xFF536E),("Midnight",0x141C35,0x7E9FFF),("Lime",0x263D1D,0xC4FF73),("Pearl",0x46516A,0xFFF3E1),("Copper",0x422E27,0xEAB38D)];
 /// <summary>
 /// Palette index is the outer loop, so ids run from "cape-00-00" to "cape-11-19" and Pattern
 /// equals the pattern's position in Patterns; 12 palettes by 20 patterns gives 240 designs.
 /// </summary>
 internal static readonly CapeDesign[] All=Palettes.SelectMany((p,c)=>Patterns.Select((name,i)=>new CapeDesign($"cape-{c:D2}-{i:D2}",p.Name+" "+name,i,ColorOf(p.Base),ColorOf(p.Accent)))).ToArray();
 /// <summary>
 /// Values are 0xRRGGBB: bits 16-23 become red, bits 8-15 green and bits 0-7 blue, the byte casts
 /// dropping higher bits.
 /// </summary>
 private static Color ColorOf(uint n)=>Color.FromRgb((byte)(n>>16),(byte)(n>>8),(byte)n);
 internal static CapeDesign? Find(string id)=>All.FirstOrDefault(x=>x.Id==id);
 /// <summary>
 /// Tests whether tile cell (x,y), with x in 0..9 and y in 0..16, belongs to pattern p's accent
 /// shape; d is the horizontal distance from column 4, and any index above 18 falls to the last
 /// case.
 /// </summary>
 static bool Mark(int p,int x,int y){int d=Math.Abs(x-4),dy=Math.Abs(y-8);return p switch
 {0=>(x+y/3)%7<2,1=>Math.Abs(y%8-4)==d,2=>d+dy/2<=3&&d+dy/2>=2,3=>y>=5&&y<=10&&(x is 1 or 4 or 8||y>=9),4=>x==4&&y>3&&y<13||y==12&&x>1&&x<8||y==5&&d<2,5=>x==7-y/3||x==6-y/3,6=>y is 5 or 9 or 13,7=>d<1||(uint)(y-8)<=1,8=>(x/2+y/2)%2==0,9=>x%3==0,10=>y>12-d&&y<15,11=>d*d+(y-8)*(y-8)/2 is>=8 and<=14,12=>x==3&&y>3&&y<13||(y==4||y==8)&&x>3&&x<8||x==7&&y>4&&y<8,13=>y>4&&y<13&&d>1&&d<5&&y%4==d%4,14=>y>5&&d<(y-3)/3&&(x+y)%4!=0,15=>y==8||x==4||Math.Abs(y-8)==d*2,16=>(x*17+y*11)%29<2,17=>x==2&&y<10||y==10&&x>1&&x<8||x==7&&y>9||y==4&&x>1&&x<6,18=>x==4&&y>4&&y<14||y==7&&d<4||(x==1||x==7)&&y>3&&y<8,_=>y>11||y==8&&d<3||x==4&&y>3&&y<8,};}
 /// <summary>
 /// Each row repeats an 11-column tile: tx=(x-1)%11 maps x=0 to 10, and column 10 is clamped to 9,
 /// repeating the right border. Rows clamp to 0..16. Border and mask cells take Accent. Each pixel
 /// is darkened by up to 14% toward the bottom, e.g. ty=8 scales by 0.93. Bytes are written B,G,R,A
 /// with stride 64*4.
 /// </summary>
 internal static BitmapSource Texture(CapeDesign d){var b=new byte[64*32*4];for(int y=0;y<32;y++)for(int x=0;x<64;x++){int tx=(x-1)%11;if(tx<0)tx+=11;tx=Math.Min(tx,9);int ty=Math.Clamp(y-1,0,16);Color c=tx is 0 or 9||ty is 0 or 16||Mark(d.Pattern,tx,ty)?d.Accent:d.Base;double shadow=ty/16.0*.14;int i=(y*64+x)*4;b[i]=(byte)(c.B*(1-shadow));b[i+1]=(byte)(c.G*(1-shadow));b[i+2]=(byte)(c.R*(1-shadow));b[i+3]=255;}var s=BitmapSource.Create(64,32,96,96,PixelFormats.Bgra32,null,b,256);s.Freeze();return s;}
 /// <summary>
 /// The 10x17 crop at (1,1) covers exactly one tile, tx 0..9 and ty 0..16.
 /// </summary>
 internal static BitmapSource Preview(CapeDesign d){var s=new CroppedBitmap(Texture(d),new Int32Rect(1,1,10,17));s.Freeze();return s;}
 /// <summary>Deterministically exports the collection and verifies unique texture bytes.</summary>
 internal static int Test(string folder){Directory.CreateDirectory(folder);var hashes=new HashSet<string>();var v=new DrawingVisual();using(var g=v.RenderOpen()){g.DrawRectangle(new SolidColorBrush(Color.FromRgb(21,39,61)),null,new Rect(0,0,960,1800));for(int i=0;i<All.Length;i++){var bm=Texture(All[i]);var pixels=new byte[64*32*4];bm.CopyPixels(pixels,256,0);if(!hashes.Add(Convert.ToHexString(SHA256.HashData(pixels))))throw new InvalidOperationException("Duplicate cape texture: "+All[i].Name);g.DrawImage(Preview(All[i]),new Rect((i%12)*80+15,(i/12)*90+4,45,76));}}var target=new RenderTargetBitmap(960,1800,96,96,PixelFormats.Pbgra32);target.Render(v);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(target));using(var f=File.Create(Path.Combine(folder,"collection.png")))png.Save(f);File.WriteAllText(Path.Combine(folder,"checks.txt"),$"{All.Length} stable IDs; {hashes.Count} unique rendered textures; 20 patterns; 12 palettes.");return hashes.Count==240?0:1;}
}
internal static class CapePreviewCache{
 /// <summary>
 /// Each entry keeps the shared task and the clock tick of its last Load, used for
 /// least-recently-used trimming.
 /// </summary>
 private static readonly object Gate=new();private static readonly Dictionary<string,(Task<BitmapSource[]>Task,long Used)>Cache=[];
 private static long clock;
 private static readonly SemaphoreSlim DecodeSlots=new(2);
 private static BitmapSource MakePlaceholder(){var s=BitmapSource.Create(1,1,96,96,PixelFormats.Bgra32,null,new byte[4],4);s.Freeze();return s;}
 internal static readonly BitmapSource Placeholder=MakePlaceholder();
 /// <summary>
 /// A hit refreshes its tick and returns the same task, so callers share one array. On a miss, up
 /// to Count-5 completed entries are removed oldest-first before the new one is added. Running
 /// tasks are skipped, so the count can exceed six.
 /// </summary>
 internal static Task<BitmapSource[]> Load(string id){lock(Gate){if(Cache.TryGetValue(id,out var hit)){Cache[id]=(hit.Task,++clock);return hit.Task;}foreach(string k in Cache.Where(x=>x.Value.Task.IsCompleted).OrderBy(x=>x.Value.Used).Take(Math.Max(0,Cache.Count-5)).Select(x=>x.Key).ToArray())Cache.Remove(k);
  // The decode runs on the thread pool and waits for one of two slots. The finally releases the
  // slot even when a frame throws.
  var t=Task.Run(async()=>{await DecodeSlots.WaitAsync().ConfigureAwait(false);try{var shared=new BitmapSource[ArtworkCapes.Frames(id)];for(int i=0;i<shared.Length;i++)shared[i]=ArtworkCapes.PreviewSource(id,i);return shared;}finally{DecodeSlots.Release();}});Cache[id]=(t,++clock);return t;}}internal static int Retained{get{lock(Gate)return Cache.Count;}}
}
