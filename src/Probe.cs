using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Coastal;

internal static class Probe
{
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint VirtualAllocEx(nint process, nint address, nuint size, uint type, uint protect);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
    const int RecordSize = 52;

    /// <summary>
    /// Reserves and commits a read/write block for the 52-byte camera record that
    /// CameraOptions.Control publishes, in the game process, and returns its address. The block
    /// lives as long as the game process.
    /// </summary>
    /// <exception cref="IOException">The game process could not be opened or the block not allocated.</exception>
    internal static long Camera(Process game)
    {
        // PROCESS_VM_OPERATION is all VirtualAllocEx needs.
        nint handle = OpenProcess(0x0008, false, game.Id);
        if (handle == 0) throw new IOException("Camera access is unavailable.");
        try
        {
            // MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE.
            nint address = VirtualAllocEx(handle, 0, RecordSize, 0x3000, 0x04);
            return address != 0 ? address : throw new IOException("Camera record could not be allocated.");
        }
        finally { CloseHandle(handle); }
    }
}
