/*
 * Attaches to a running Minecraft.Windows process and finds two float settings in its memory:
 * field of view and gamma. It refuses any executable whose SHA-256 differs from Fingerprint, then
 * walks a pointer chain to one memory region and scans it for records that carry a known marker
 * pointer. Each match becomes a Field that remembers its address, range, original value and last
 * written value. Set and Restore write through that Field, and Control publishes a 52-byte record
 * to an address the caller supplies. Dispose gives both settings back before it closes the process
 * handle.
 */
namespace Coastal;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

sealed class CameraOptions : IDisposable {
 /// <summary>
 /// Uppercase hex, to match Convert.ToHexString, of the hash of the whole executable.
 /// </summary>
 const string Fingerprint = "616BB9BAF78A66AA98704C0B9F5481265D396EA67DA4F0AC8F7D9663CEF26BB3";
 /// <summary>
 /// image is the main module's base address, and every fixed offset below is added to it.
 /// </summary>
 internal Field Fov, Gamma; readonly IntPtr handle; readonly long image;
 /// <summary>
 /// Mbi mirrors the 64-bit memory-region record filled in by VirtualQueryEx.
 /// </summary>
 [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid); [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h); [DllImport("kernel32.dll")] static extern UIntPtr VirtualQueryEx(IntPtr p,IntPtr a,out Mbi m,UIntPtr s); [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr p,IntPtr a,byte[] b,UIntPtr s,out UIntPtr c); [DllImport("kernel32.dll")] static extern bool WriteProcessMemory(IntPtr p,IntPtr a,byte[] b,UIntPtr s,out UIntPtr c); struct Mbi { public long Base,AllocationBase; public uint AllocationProtect; public ushort PartitionId; public long Size; public uint State,Protect,Type; }
 internal CameraOptions(Process process) {
  var m = process.MainModule ?? throw new IOException("Minecraft is unavailable."); if (process.ProcessName != "Minecraft.Windows") throw new IOException("Not Minecraft.");
  using (var f=File.OpenRead(m.FileName)) if (Convert.ToHexString(SHA256.HashData(f)) != Fingerprint) throw new IOException("Camera features need a verified Minecraft build.");
  // The catch closes the handle itself, because a caller's using never disposes an object whose
  // constructor threw.
  image=m.BaseAddress.ToInt64(); handle=OpenProcess(0x438,false,process.Id); if(handle==0) throw new IOException("Camera access is unavailable."); try{ if(Pointer(image+0xF09F160)!=image+0x9E91C0) throw new IOException("Camera layout changed."); Resolve(); } catch{ CloseHandle(handle); throw; } }
 /// <summary>
 /// Callers get either exactly count bytes or an IOException: addresses below 0x10000, counts
 /// outside 1 byte to 4 MiB, ranges past 0x7FFFFFFFFFFF and short reads all throw.
 /// </summary>
 byte[] Read(long address,int count){ if(address<0x10000||count<1||count>4<<20||address>0x7FFFFFFFFFFF-count) throw new IOException("Invalid camera data.");var b=new byte[count];if(!ReadProcessMemory(handle,(IntPtr)address,b,(UIntPtr)count,out var n)||(int)n!=count)throw new IOException("Camera data changed.");return b;}
 long Pointer(long a)=>BitConverter.ToInt64(Read(a,8));
 /// <summary>
 /// Four pointer hops from the module lead to an address, and the scan covers the whole region
 /// around it from its base. That region must pass the state and protection checks and be 4096
 /// bytes to 64 MiB long.
 /// </summary>
 void Resolve(){var root=Pointer(image+0x128C0F90);var gameContext=Pointer(root+8);var client=Pointer(gameContext+0x118);var shared=Pointer(client+0x48);if(VirtualQueryEx(handle,(IntPtr)shared,out var m,(UIntPtr)Marshal.SizeOf<Mbi>())==UIntPtr.Zero||m.State!=0x1000||(m.Protect&0x104)!=4||m.Size<4096||m.Size>1L<<26)throw new IOException("Camera settings are not ready.");var found=new Dictionary<string,List<Field>>();
  // Exactly one candidate must carry the expected range (30 to 110 for field of view, 0 to 1 for
  // gamma) and a finite value, or construction fails.
  Field One(string name,float min,float max){if(!found.TryGetValue(name,out var x)||x.Count!=1||x[0].Min!=min||x[0].Max!=max||!float.IsFinite(x[0].Original))throw new IOException("Camera settings could not be identified uniquely.");return x[0];}
  // A record is the marker, then an info pointer at +8, Min at +16, Max at +20 and the value at
  // +24. Chunks step 1 MiB but read 40 bytes more, so a record cut off at one chunk's end lies
  // whole in the next. A 0x250000-byte region reads 0x100028, 0x100028 and 0x50000 bytes. A record
  // seen twice in an overlap is kept once by its address, and unreadable metadata skips only that
  // record.
  var marker=BitConverter.GetBytes(image+0xF09F160);for(long p=0;p<m.Size;p+=0x100000){var count=(int)Math.Min(0x100028,m.Size-p);var data=Read(m.Base+p,count);for(int i=0;i<=data.Length-40;){int j=data.AsSpan(i).IndexOf(marker);if(j<0)break;j+=i;i=j+8;if(j>data.Length-40)continue;var address=m.Base+p+j;long info=BitConverter.ToInt64(data,j+8);try{var meta=Read(info,672);foreach(var name in new[]{"gfx_field_of_view","gfx_gamma"})if(HasName(meta,name)){var f=new Field{Address=address,Info=info,Name=name,Min=BitConverter.ToSingle(data,j+16),Max=BitConverter.ToSingle(data,j+20),Original=BitConverter.ToSingle(data,j+24),Last=BitConverter.ToSingle(data,j+24)};if(!found.TryGetValue(name,out var list))found[name]=list=[];if(list.All(x=>x.Address!=address))list.Add(f);}}catch(IOException){}}}
  Fov=One("gfx_field_of_view",30,110);Gamma=One("gfx_gamma",0,1);}
 /// <summary>
 /// Tests every 8-byte offset for a 32-byte string record with the length at +16 and the capacity
 /// at +24. When the capacity is below 16, the text sits inline at the offset; otherwise the first
 /// 8 bytes point to it. For example, "gfx_gamma" needs length 9.
 /// </summary>
 bool HasName(byte[] metadata,string expected){for(int p=0;p<=metadata.Length-32;p+=8){long length=BitConverter.ToInt64(metadata,p+16),capacity=BitConverter.ToInt64(metadata,p+24);if(length==expected.Length&&capacity>=length&&capacity<=255){var inline=capacity<16;var bytes=inline?metadata.AsSpan(p,(int)length).ToArray():Read(BitConverter.ToInt64(metadata,p),(int)length);if(Encoding.UTF8.GetString(bytes)==expected)return true;}}return false;}
 /// <summary>
 /// Rechecks the marker and info pointer first, so a record that moved raises an error instead of
 /// yielding a stray float.
 /// </summary>
 internal float Current(Field f){if(Pointer(f.Address)!=image+0xF09F160||Pointer(f.Address+8)!=f.Info)throw new IOException("Camera setting was replaced.");float x=BitConverter.ToSingle(Read(f.Address+24,4));if(!float.IsFinite(x))throw new IOException("Invalid camera setting.");return x;}
 /// <summary>
 /// If the game has moved an owned value more than 0.01 from Last, that value becomes the new
 /// baseline. Example: with Original 70, writing 23.3 sets Last to 23.3. A later Set that still
 /// reads 23.3 keeps Original at 70. A target within 0.0001 of the current value writes nothing and
 /// leaves Owned as it was.
 /// </summary>
 internal void Set(Field f,float value){float now=Current(f);if(f.Owned&&Math.Abs(now-f.Last)>.01f){f.Original=now;f.Owned=false;}if(!f.Owned){if(now<f.Min||now>f.Max)throw new IOException("Unexpected camera baseline.");f.Original=now;}if(Math.Abs(now-value)<.0001f)return;Write(f.Address+24,BitConverter.GetBytes(value));f.Last=value;f.Owned=true;}
 /// <summary>
 /// Writes Original back only while the game still holds Last, swallows read failures and always
 /// clears Owned.
 /// </summary>
 internal void Restore(Field f){try{if(f.Owned&&Math.Abs(Current(f)-f.Last)<.01f)Write(f.Address+24,BitConverter.GetBytes(f.Original));}catch(IOException){}f.Owned=false;}
 internal void Write(long address,byte[] bytes){if(!WriteProcessMemory(handle,(IntPtr)address,bytes,(UIntPtr)bytes.Length,out var n)||(int)n!=bytes.Length)throw new IOException("Camera setting could not be applied.");}
 /// <summary>
 /// The caller's sequence is even (2, 4, 6…), so the header reads odd while bytes 4 to 51 are
 /// written. It ends equal to the copy at offset 48.
 /// </summary>
 internal void Control(long address,CameraRequest r,bool allowed,int sequence){var b=new byte[52];void Put(int at,byte[] v)=>v.CopyTo(b,at);Put(0,BitConverter.GetBytes(sequence));Put(4,BitConverter.GetBytes(0x43414D31));Put(8,BitConverter.GetBytes(unchecked((uint)Environment.TickCount)));Put(12,BitConverter.GetBytes(allowed?1:0));Put(16,BitConverter.GetBytes(r.Player));Put(24,BitConverter.GetBytes(r.Settings.Zoom?1:0));Put(28,BitConverter.GetBytes(r.Settings.Freelook?1:0));Put(32,BitConverter.GetBytes(r.Settings.ZoomKey));Put(36,BitConverter.GetBytes(r.Settings.FreelookKey));Put(40,BitConverter.GetBytes((float)r.Settings.Sensitivity));Put(44,BitConverter.GetBytes((float)r.Settings.Smoothing));Put(48,BitConverter.GetBytes(sequence));Write(address,BitConverter.GetBytes(sequence|1));Write(address+4,b[4..]);Write(address,b[..4]);}
 /// <summary>
 /// Restores run before CloseHandle because they still need the handle.
 /// </summary>
 public void Dispose(){if(Fov!=null)Restore(Fov);if(Gamma!=null)Restore(Gamma);CloseHandle(handle);}
 /// <summary>
 /// Mutable state shared by Set, Restore and the runtime loop; Owned means the game holds a value
 /// this code wrote.
 /// </summary>
 internal sealed class Field{internal long Address,Info;internal string Name="";internal float Min,Max,Original,Last;internal bool Owned;}
}
