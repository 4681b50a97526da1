/*
 * Wraps a Windows job object handle as a SafeHandle. Attach creates the job, sets limits on it and
 * assigns a process to it. Disposing the handle closes the job, and the kill-on-close flag then
 * ends the assigned process.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;

#nullable disable
namespace Coastal;

internal sealed class ScriptProcessLimit : SafeHandleZeroOrMinusOneIsInvalid {
  /// <summary>
  /// These structs mirror the job object basic, I/O and extended limit structures in sequential
  /// layout. Their field order and sizes must match, because they are passed by ref with a length
  /// taken from Marshal.SizeOf.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct Basic {
    public long ProcessTime, JobTime;
    public uint Flags;
    public nuint MinWorkingSet, MaxWorkingSet;
    public uint ActiveProcesses;
    public nuint Affinity;
    public uint Priority, Scheduling;
  }
  [StructLayout(LayoutKind.Sequential)]
  private struct Io { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
  [StructLayout(LayoutKind.Sequential)]
  private struct Limits {
    public Basic Basic;
    public Io Io;
    public nuint ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
  }

  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern ScriptProcessLimit CreateJobObject(nint attributes, string name);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool SetInformationJobObject(ScriptProcessLimit job, int info,
    ref Limits data, uint length);
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern bool AssignProcessToJobObject(ScriptProcessLimit job, nint process);
  [DllImport("kernel32.dll")]
  private static extern bool CloseHandle(nint handle);

  /// <summary>
  /// The P/Invoke marshaller uses this constructor to build the instance that CreateJobObject
  /// returns. base(true) makes the handle owned and released.
  /// </summary>
  private ScriptProcessLimit() : base(true) { }
  protected override bool ReleaseHandle() => CloseHandle(handle);

  internal static ScriptProcessLimit Attach(Process process) {
    var job = CreateJobObject(0, null);
    // With SetLastError set on the import, Win32Exception() picks up the failing call's error
    // code.
    if (job.IsInvalid) { job.Dispose(); throw new System.ComponentModel.Win32Exception(); }
    var data = new Limits {
      Basic = new Basic {
        Flags = 0x2000 | 0x100 | 0x8, ActiveProcesses = 1
      }, ProcessMemory = (nuint)(256 * 1024 * 1024)
    };
    // Info class 9 is the extended limit information. If either call fails, the job is disposed
    // before throwing so its handle is not leaked.
    if (!SetInformationJobObject(job, 9, ref data, (uint)Marshal.SizeOf<Limits>())
        || !AssignProcessToJobObject(job, process.Handle)) {
      job.Dispose();
      throw new System.ComponentModel.Win32Exception();
    }
    return job;
  }
}
