/*
 * Drives camera features for one game process from a JSON request file in Settings.Folder. Roughly
 * every 16 ms the loop rereads the request and decides whether input is allowed. It then writes a
 * control record to the address from Probe.Camera and eases field of view toward or away from
 * zoom. Gamma is set or restored to match the request. "Ready" or "Unavailable: " plus the error
 * goes to the status file.
 */
namespace Coastal;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

/// <summary>
/// File names embed the game pid, so several games keep separate request and status files.
/// </summary>
static class CameraRuntime {
 [StructLayout(LayoutKind.Sequential)] struct CursorInfo { public int Size,Flags; public IntPtr Cursor; public int X,Y; }
 [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorInfo info); [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow(); [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid); [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
 internal static string RequestFile(int pid)=>Path.Combine(Settings.Folder,"camera-request-"+pid+".json");
 internal static string StatusFile(int pid)=>Path.Combine(Settings.Folder,"camera-status-"+pid+".txt");
 /// <summary>
 /// True only when the foreground window belongs to pid and GetCursorInfo succeeds with the low
 /// flag bit clear.
 /// </summary>
 internal static bool InputReady(int pid){GetWindowThreadProcessId(GetForegroundWindow(),out var foreground); var c=new CursorInfo{Size=Marshal.SizeOf<CursorInfo>()};return foreground==pid&&GetCursorInfo(ref c)&&(c.Flags&1)==0;}
 /// <summary>
 /// Exponential approach with the step clamped to 0 to 0.1 s and smoothing floored at 0.001.
 /// Example: 90 toward 30 over 0.016 s with 0.15 gives 30 + 60 × e^−0.107 ≈ 83.93.
 /// </summary>
 internal static double Ease(double value,double target,double seconds,double smoothing)=>target+(value-target)*Math.Exp(-Math.Clamp(seconds,0,.1)/Math.Max(.001,smoothing));
 /// <summary>
 /// The heartbeat is compared with Environment.TickCount64 and must be 0 to 449 ms old. GamePid and
 /// GameStart must match, so a request written for an earlier game with the same pid is rejected.
 /// </summary>
 internal static bool Fresh(CameraRequest? request,int pid,long start,long now)=>request!=null&&request.GamePid==pid&&request.GameStart==start&&now-request.Heartbeat>=0&&now-request.Heartbeat<450;
 /// <summary>
 /// The named mutex allows one loop per game process, and an abandoned one is taken over. Request
 /// files of 8192 bytes or more, or that fail to read, are ignored and the last request stays.
 /// Zoom eases toward Original/Strength, so 90/3 = 30, and gives the field back within 0.03 of
 /// Original. The loop ends with the game or after 3 s without a heartbeat.
 /// </summary>
 internal static int Run(int pid){using var once=new Mutex(false,@"Local\CoastalCamera-"+pid);try{if(!once.WaitOne(0))return 0;}catch(AbandonedMutexException){}try{using var process=Process.GetProcessById(pid);using var controller=new CameraOptions(process);long recordAddress=Probe.Camera(process);int sequence=0;string appliedStatus="";var watch=Stopwatch.StartNew();double previous=watch.Elapsed.TotalSeconds;double fov=controller.Fov.Original;long started=process.StartTime.ToUniversalTime().Ticks;CameraRequest? request=null;while(!process.HasExited){try{var file=RequestFile(pid);HomeInstaller.RejectLink(file);if(new FileInfo(file).Length<8192)request=JsonSerializer.Deserialize<CameraRequest>(File.ReadAllText(file));}catch(Exception x)when(x is IOException||x is JsonException){}long age=request==null?long.MaxValue:Environment.TickCount64-request.Heartbeat;bool allowed=Fresh(request,pid,started,Environment.TickCount64)&&request!.Playing&&request.Player!=0&&InputReady(pid);double now=watch.Elapsed.TotalSeconds,delta=now-previous;previous=now;if(request!=null){request.Settings.Normalize();controller.Control(recordAddress,request,allowed,sequence+=2);}if(allowed&&request!.Settings.Zoom&&request.Settings.ZoomKey!=0&&(GetAsyncKeyState(request.Settings.ZoomKey)&0x8000)!=0){if(!controller.Fov.Owned)fov=controller.Current(controller.Fov);fov=Ease(fov,controller.Fov.Original/request.Settings.Strength,delta,request.Settings.Transition);controller.Set(controller.Fov,(float)fov);}else if(allowed&&controller.Fov.Owned){fov=Ease(fov,controller.Fov.Original,delta,request!.Settings.Transition);if(Math.Abs(fov-controller.Fov.Original)<.03)controller.Restore(controller.Fov);else controller.Set(controller.Fov,(float)fov);}else{controller.Restore(controller.Fov);fov=controller.Current(controller.Fov);}if(allowed&&request!.Settings.Fullbright)controller.Set(controller.Gamma,(float)request.Settings.Brightness);else controller.Restore(controller.Gamma);if(appliedStatus!="Ready"){File.WriteAllText(StatusFile(pid),"Ready");appliedStatus="Ready";}if(age>3000)break;Thread.Sleep(16);}return 0;}catch(Exception x){try{File.WriteAllText(StatusFile(pid),"Unavailable: "+x.Message);}catch(IOException){}Diagnostics.Session("Camera features stopped: "+x.Message);return 1;}finally{once.ReleaseMutex();}}
}
