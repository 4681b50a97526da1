using System.Runtime.InteropServices;

namespace Coastal;

internal static class Native
{
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);

    /// <summary>Whether the key is physically or synthetically held right now. 0 (unassigned) is never down.</summary>
    internal static bool Down(int virtualKey) => virtualKey is > 0 and < 256 && (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}

/// <summary>
/// Holds at most one game key down with SendInput. Holding the held key again does nothing; holding
/// another key releases the first.
/// </summary>
internal sealed class KeyHolder
{
    [StructLayout(LayoutKind.Sequential)] struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int X, Y; public uint Data, Flags, Time; public nint Extra; }
    [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    [StructLayout(LayoutKind.Sequential)] struct Input { public uint Type; public InputUnion Data; }
    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] static extern uint MapVirtualKey(uint code, uint mapType);
    const uint KeyboardType = 1, ExtendedKey = 1, KeyUp = 2;
    int held;

    internal void Hold(int virtualKey)
    {
        if (virtualKey == held) return;
        Release();
        if (Send(virtualKey, false)) held = virtualKey;
    }

    internal void Release()
    {
        if (held == 0) return;
        Send(held, true);
        held = 0;
    }

    static bool Send(int key, bool up)
    {
        // Keys on the extended part of the keyboard (right Ctrl/Alt, arrows, navigation block,
        // Windows keys, numpad divide and Num Lock) need the extended flag to arrive as themselves.
        bool extended = key is 163 or 165 or (>= 33 and <= 40) or 45 or 46 or 91 or 92 or 93 or 111 or 144;
        var input = new Input { Type = KeyboardType, Data = new() { Keyboard = new() { Key = (ushort)key, Scan = (ushort)MapVirtualKey((uint)key, 0),
            Flags = (extended ? ExtendedKey : 0) | (up ? KeyUp : 0) } } };
        return SendInput(1, [input], Marshal.SizeOf<Input>()) == 1;
    }
}
