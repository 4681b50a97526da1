/*
 * Reads the local player's state from a running Minecraft.Windows process by following fixed
 * offsets in its memory and returns it as an immutable Snapshot. The process constructor checks
 * the executable's SHA-256 hash and a code probe before any data read. Read takes readLock and
 * runs ReadCore, which walks from a global root to the local player, then finds its components in
 * an entity registry through Pool, Packed and Component. Every memory access goes through Bytes,
 * which checks the range and then uses either ReadProcessMemory or an injected test reader; failed
 * reads throw IOException, and the gatherers turn that into null. Because the game keeps running,
 * key pointers are read again after collection, and results are dropped if any of them moved.
 * InspectInventory reuses the addresses stored by the last successful ReadCore to print diagnostic
 * offsets.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Coastal;

internal sealed class GameTelemetry : IDisposable {
    /// <summary>
    /// Count is the stack size taken from the slot. An empty slot is represented as Id "" with
    /// Count 0. Damage is null when the item has no durability or when its tag could not be read
    /// consistently.
    /// </summary>
    public sealed record ItemEntry(string Id, int Count) {
        public int MaxDurability { get; init; }
        public int? Damage { get; init; }
    }
    public sealed record EffectEntry(int Id, int Ticks, int Amplifier);
    public sealed record AttributeEntry(string Name, float Minimum, float Maximum, float Value);
    /// <summary>
    /// InWorld is false when the player is not fully present in the world; in that case only
    /// MouseCaptured carries a real value. Each array property is null when its own read failed or
    /// changed partway through.
    /// </summary>
    public sealed record Snapshot(bool InWorld, bool MouseCaptured, double X = 0, double Y = 0, double Z = 0,
        double Pitch = 0, double Yaw = 0) {
        public string Dimension { get; init; } = "";
        public ItemEntry[]? Inventory { get; init; }
        public int SelectedSlot { get; init; } = -1;
        public EffectEntry[]? Effects { get; init; }
        public ItemEntry[]? Armor { get; init; }
        public AttributeEntry[]? Attributes { get; init; }
    }
    /// <summary>
    /// This is the expected uppercase hex SHA-256 of the whole executable. Convert.ToHexString also
    /// produces uppercase, so a plain string comparison works.
    /// </summary>
    private const string Fingerprint = "616BB9BAF78A66AA98704C0B9F5481265D396EA67DA4F0AC8F7D9663CEF26BB3";
    private readonly IntPtr handle;
    private readonly long image;
    private readonly object readLock = new();
    private readonly Func<long, int, byte[]>? testRead;
    private bool disposed;
    /// <summary>
    /// ReadCore sets these three fields only after it has validated the position. It clears
    /// observedPlayer to 0 at the start of every read, so InspectInventory sees 0 after any failed
    /// read.
    /// </summary>
    private long observedPlayer;
    private long observedRegistry;
    private uint observedEntity;
    /// <summary>
    /// This test constructor leaves handle at zero, so Bytes always goes through the supplied read
    /// function and Dispose skips CloseHandle.
    /// </summary>
    internal GameTelemetry(long image, Func<long, int, byte[]> read) {
        this.image = image;
        testRead = read;
    }
    internal long PlayerAddress { get { lock (readLock) return observedPlayer; } }
    /// <summary>
    /// Prints offsets relative to the module base, not data. Each value is a pointer minus image,
    /// so a pointer equal to image plus 0x1000 prints as 1000.
    /// </summary>
    internal string InspectInventory() { lock (readLock) {
        if (observedPlayer == 0) return "No player";
        long supply = Pointer(observedPlayer + 1504), inventory = Pointer(supply + 184);
        var lines = new List<string> { $"Inventory getter RVA: {Pointer(Pointer(inventory) + 56) - image:X}" };
        foreach (var name in new[] { "MobEffectsComponent", "ActorEquipmentComponent", "AttributesComponent" }) {
            // This is the same 32-bit FNV-1a hash that Component computes, so each pool is looked
            // up the same way as during a normal read.
            uint hash = 2166136261; foreach (char c in name) hash = (hash ^ c) * 16777619;
            long pool = Pool(observedRegistry, hash); if (pool == 0) { lines.Add(name + ": absent"); continue; }
            long table = Pointer(pool);
            // Prints the first 16 eight-byte entries of the table that the pool's first pointer
            // leads to, each one relative to the image base.
            lines.Add(name + ": " + string.Join(" ", Enumerable.Range(0, 16).Select(i => (Pointer(table + i * 8) - image).ToString("X"))));
        }
        long equipment = Component(observedRegistry, observedEntity, "ActorEquipmentComponent", 16, 0x2983030);
        if (equipment != 0) {
            long container = Pointer(equipment + 8);
            lines.Add($"Armor getter: {Pointer(Pointer(container) + 56) - image:X}; type: {Bytes(container + 8, 1)[0]}; vector: {Pointer(container + 416):X} {Pointer(container + 424):X}");
        }
        return string.Join("\n", lines);
    } }
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, nuint size, out nuint read);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    /// <param name="process">A live Minecraft process; the fixed supported executable must match.</param>
    /// <exception cref="IOException">The target or signature is unsupported, or it cannot be opened.</exception>
    public GameTelemetry(Process process) {
        var module = process.MainModule ?? throw new IOException("Minecraft module unavailable.");
        if (process.ProcessName != "Minecraft.Windows") throw new IOException("Not Minecraft.");
        using (var f = File.OpenRead(module.FileName))
            if (Convert.ToHexString(SHA256.HashData(f)) != Fingerprint)
                throw new IOException("This Minecraft build has not been verified for telemetry.");
        image = module.BaseAddress.ToInt64();
        // The access mask combines PROCESS_QUERY_LIMITED_INFORMATION (0x1000) and PROCESS_VM_READ
        // (0x0010), which is enough for ReadProcessMemory.
        handle = OpenProcess(0x1000 | 0x0010, false, process.Id);
        if (handle == 0) throw new IOException("Minecraft telemetry could not be opened.");
        try {
            // The first three probe bytes must match fixed values. The 32-bit displacement at
            // bytes 3–6, added to image + 0x7DBF9 (seven bytes past the probe start), must land on
            // the same root slot that ReadCore reads. Any failure closes the handle before
            // rethrowing, so a failed construction does not leak it.
            var probe = Bytes(image + 0x7DBF2, 10);
            if (probe[0] != 0x4C || probe[1] != 0x89 || probe[2] != 0x3D ||
                image + 0x7DBF9 + BitConverter.ToInt32(probe, 3) != image + 0x128C0F90L)
                throw new IOException("Telemetry signature mismatch.");
        } catch { CloseHandle(handle); throw; }
    }
    private byte[] Bytes(long address, int count) {
        if (disposed) throw new IOException("Telemetry reader is closed.");
        // Rejects the first 64 KiB, anything past the top of the 47-bit user address space, and
        // sizes outside 1–4096. A corrupt pointer therefore fails here instead of reaching the OS
        // call.
        if (address < 0x10000 || address > 0x00007FFF_FFFFFFFF - count || count is < 1 or > 4096) throw new IOException("Invalid telemetry range.");
        if (testRead != null) { byte[] b = testRead(address, count); if (b.Length != count) throw new IOException("Incomplete telemetry read."); return b; }
        var buffer = new byte[count];
        if (!ReadProcessMemory(handle, (IntPtr)address, buffer, (nuint)count, out var read) || (nint)read != count)
            throw new IOException("Telemetry changed during read.");
        return buffer;
    }
    private long Pointer(long address) => BitConverter.ToInt64(Bytes(address, 8));
    private uint UInt(long address) => BitConverter.ToUInt32(Bytes(address, 4));
    /// <summary>
    /// Reads a 32-byte native string header: length at 16, capacity at 24. When capacity is below
    /// 16, the characters sit inline in the first 16 bytes; otherwise the first 8 bytes point to
    /// them. Lengths over 128 are rejected, so the inline span and the heap read both stay small.
    /// </summary>
    private string Text(long address) {
        var bytes = Bytes(address, 32); long count = BitConverter.ToInt64(bytes, 16), capacity = BitConverter.ToInt64(bytes, 24);
        if (count is < 0 or > 128 || capacity < count || capacity > 1048576) throw new IOException("Invalid native string.");
        if (count == 0) return "";
        return System.Text.Encoding.UTF8.GetString(capacity < 16 ? bytes.AsSpan(0, (int)count) : Bytes(BitConverter.ToInt64(bytes), (int)count));
    }
    private (ItemEntry[]? Items, int Slot) Inventory(long player) {
        try {
            long supply = Pointer(player + 1504), inventory = Pointer(supply + 184);
            // The inventory object's table entry at 56 must equal a known image offset; otherwise
            // the layout is treated as unrecognized and (null, -1) is returned.
            if (Pointer(Pointer(inventory) + 56) != image + 0x2B651B0) return (null, -1);
            long begin = Pointer(inventory + 408), end = Pointer(inventory + 416);
            // 5472 bytes is exactly 36 slots of 152 bytes, so any other size is rejected before
            // slots are read.
            if (end - begin != 5472) return (null, -1);
            // The selected slot must be a hotbar index from 0 to 8.
            int slot = (int)UInt(supply + 16); if (slot is < 0 or > 8) return (null, -1);
            var items = Enumerable.Range(0, 36).Select(i => Item(begin + i * 152)).ToArray();
            // Every pointer in the chain, and the slot, is read again after the 36 slots are
            // collected. If any changed, the items may come from two different states, so they are
            // discarded.
            if (Pointer(inventory + 408) != begin || Pointer(inventory + 416) != end ||
                Pointer(player + 1504) != supply || Pointer(supply + 184) != inventory || UInt(supply + 16) != slot)
                return (null, -1);
            return (items, slot);
        } catch (IOException) { return (null, -1); }
    }
    private ItemEntry Item(long stack) {
        // Within the 40-byte stack, offset 8 holds the item pointer's holder, offset 16 the tag
        // and byte 34 the count. A null holder or a zero count gives an empty entry, not an error.
        var bytes = Bytes(stack, 40); long shared = BitConverter.ToInt64(bytes, 8); int count = bytes[34];
        if (shared == 0 || count == 0) return new("", 0);
        long item = Pointer(shared); if (item == 0) throw new IOException("Expired item.");
        // The id must contain a colon and use only ASCII letters, digits and the characters - . :
        // _. Anything else is treated as a misread and aborts the whole inventory.
        string id = Text(item + 296); if (!id.Contains(':') || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ':' or '_'))) throw new IOException("Invalid item identifier.");
        int max = BitConverter.ToUInt16(Bytes(item + 0x150, 2));
        // Items with a maximum durability of zero get a null Damage. A damage value larger than
        // the maximum is also reset to null.
        int? damage = max <= 0 ? null : Damage(BitConverter.ToInt64(bytes, 16));
        if (damage > max) damage = null;
        return new(id, count) { MaxDurability = max, Damage = damage };
    }
    /// <summary>
    /// Searches an ordered tree for the key "Damage" by ordinal comparison. A missing tag, an empty
    /// tree, or reaching a node flagged at byte 25 returns 0. A repeated node, a wrong type byte, a
    /// negative value, or 128 steps without result returns null.
    /// </summary>
    private int? Damage(long tag) {
        if (tag == 0) return 0;
        try {
            long root = Pointer(tag + 8), nodes = Pointer(tag + 16);
            if (nodes is < 0 or > 4096) return null; if (nodes == 0) return 0;
            long node = Pointer(root + 8); var seen = new HashSet<long>();
            for (int n = 0; n < 128; n++) {
                if (node == root || Bytes(node + 25, 1)[0] != 0) return 0;
                if (!seen.Add(node)) return null;
                int order = string.CompareOrdinal("Damage", Text(node + 32));
                if (order == 0) {
                    if (Bytes(node + 104, 1)[0] != 3) return null;
                    int value = BitConverter.ToInt32(Bytes(node + 72, 4)); return value < 0 ? null : value;
                }
                // A negative order means "Damage" sorts before this key, so the search moves to
                // the child at offset 0; otherwise it moves to offset 16.
                node = Pointer(node + (order < 0 ? 0 : 16));
            }
        } catch (IOException) { }
        return null;
    }
    private ItemEntry[]? Armor(long registry, uint entity) {
        try {
            long equipment = Component(registry, entity, "ActorEquipmentComponent", 16, 0x2983030);
            if (equipment == 0) return null; long container = Pointer(equipment + 8);
            // The container's type byte and its table entry at 56 must both match, so that only
            // the expected five-slot equipment container is read.
            if (Bytes(container + 8, 1)[0] != 0x12 || Pointer(Pointer(container) + 56) != image + 0xB8A3E0) return null;
            long begin = Pointer(container + 416), end = Pointer(container + 424);
            if (end - begin != 5 * 152L) return null;
            var items = Enumerable.Range(0, 5).Select(i => Item(begin + i * 152)).ToArray();
            return Pointer(equipment + 8) == container && Pointer(container + 416) == begin && Pointer(container + 424) == end ? items : null;
        } catch (IOException) { return null; }
    }
    /// <summary>
    /// The hash table uses bucket pointers from registry+120 to +128 and 32-byte entries from +152
    /// to +160. Each entry holds the next index at 0, the hash at 8 and the pool at 16. The bucket
    /// count must be a power of two, so hash &amp; (count-1) picks the bucket; for example, 8
    /// buckets and hash 0x1D give bucket 5.
    /// </summary>
    private long Pool(long registry, uint hash) {
        long buckets = Pointer(registry + 120), bucketBegin = Pointer(registry + 128), dataBegin = Pointer(registry + 152), dataEnd = Pointer(registry + 160);
        long bucketCount = (bucketBegin - buckets) / 8;
        if (bucketCount is < 1 or > 1_048_576 || (bucketCount & (bucketCount - 1)) != 0 || bucketBegin - buckets != bucketCount * 8 ||
            dataEnd < dataBegin || dataEnd - dataBegin > 33_554_432) throw new IOException("Invalid component table.");
        long node = Pointer(buckets + (hash & (bucketCount - 1)) * 8);
        // An index of -1 ends a chain, and each index must fall inside the entry array. The walk
        // stops after 128 hops, and 0 means no pool.
        for (int i = 0; i < 128 && node != -1; i++) {
            if (node < 0 || node >= (dataEnd - dataBegin) / 32) throw new IOException("Invalid component link.");
            long entry = dataBegin + node * 32;
            if (UInt(entry + 8) == hash) return Pointer(entry + 16);
            node = Pointer(entry);
        }
        return 0;
    }
    private uint? Packed(long pool, uint entity) {
        if (pool == 0) return null;
        long sparse = Pointer(pool + 8), dense = Pointer(pool + 16);
        // The low 18 bits of an entity are its index and the high 14 bits its version. Sparse
        // pages hold 2048 slots each, so index 5000 gives page 2 and slot 904. The stored owner
        // must carry the same version bits and must not be the all-ones index; then its low 18
        // bits give the packed position.
        uint identifier = entity & 0x3FFFF; uint page = identifier >> 11;
        if (dense < sparse || dense - sparse > 8_388_608 || page >= (dense - sparse) / 8) return null;
        long data = Pointer(sparse + page * 8); if (data == 0) return null;
        uint owner = UInt(data + (identifier & 2047) * 4);
        if (((owner ^ entity) & 0xFFFC0000) != 0 || (owner & 0x3FFFF) == 0x3FFFF) return null;
        return owner & 0x3FFFF;
    }
    private long Component(long registry, uint entity, string name, int stride, long expectedMove) {
        uint hash = 2166136261; foreach (char c in name) hash = (hash ^ c) * 16777619;
        long pool = Pool(registry, hash); var packed = Packed(pool, entity); if (packed == null) return 0;
        // The pool's table entry at 8 must equal the offset expected for this component; otherwise
        // the layout is assumed wrong and IOException is thrown.
        if (Pointer(Pointer(pool) + 8) != image + expectedMove) throw new IOException("Component layout mismatch.");
        // Component data is paged 128 entries per page. Packed 300 gives page 2 and slot 44, so
        // the address is page 2's base plus 44 × stride.
        return Pointer(Pointer(pool + 80) + (packed.Value >> 7) * 8) + (packed.Value & 127) * stride;
    }
    private EffectEntry[]? Effects(long registry, uint entity) {
        try {
            long effect = Component(registry, entity, "MobEffectsComponent", 24, 0xC3D870);
            if (effect == 0) return null;
            long begin = Pointer(effect), end = Pointer(effect + 8), byteCount = end - begin;
            // Entries are 144 bytes each, with at most 256 of them (36 KiB).
            if (byteCount is < 0 or > 36 * 1024 || byteCount % 144 != 0) return null;
            var result = new List<EffectEntry>();
            for (int n = 0; n < byteCount / 144; n++) {
                var bytes = Bytes(begin + n * 144, 36);
                int id = BitConverter.ToInt32(bytes), ticks = BitConverter.ToInt32(bytes, 4), amp = BitConverter.ToInt32(bytes, 32);
                // Entries with a zero id or zero ticks are skipped as unused. A used entry's id
                // must equal its index, ticks of -1 are allowed, and the amplifier must be 0–255.
                if (id == 0 || ticks == 0) continue;
                if (id != n || ticks < -1 || amp is < 0 or > 255) return null;
                result.Add(new(id, ticks, amp));
            }
            return Pointer(effect) == begin && Pointer(effect + 8) == end ? result.ToArray() : null;
        } catch (IOException) { return null; }
    }
    public Snapshot Read() { lock (readLock) return ReadCore(); }
    private AttributeEntry[]? Attributes(long registry, uint entity) {
        try {
            long attribute = Component(registry, entity, "AttributesComponent", 80, 0x998710);
            if (attribute == 0) return null;
            long begin = Pointer(attribute + 24), end = Pointer(attribute + 32), byteCount = end - begin;
            // Rows are 136 bytes, with at most 256 of them. A name without the "minecraft:"
            // prefix, longer than 64 characters or repeated rejects the whole list, as does any
            // non-finite or out-of-order min, max or value.
            if (byteCount is < 0 or > 34 * 1024 || byteCount % 136 != 0) return null;
            var result = new List<AttributeEntry>(); var names = new HashSet<string>(StringComparer.Ordinal);
            for (int n = 0; n < byteCount / 136; n++) {
                long row = begin + n * 136, metadata = Pointer(row + 8); string name = Text(metadata + 16);
                if (!name.StartsWith("minecraft:", StringComparison.Ordinal) || name.Length > 64 || !names.Add(name)) return null;
                var values = Bytes(row + 116, 12); float min = BitConverter.ToSingle(values), max = BitConverter.ToSingle(values, 4), value = BitConverter.ToSingle(values, 8);
                if (!float.IsFinite(min) || !float.IsFinite(max) || !float.IsFinite(value) || min > max || value < min || value > max) return null;
                result.Add(new(name, min, max, value));
            }
            return Pointer(attribute + 24) == begin && Pointer(attribute + 32) == end ? result.ToArray() : null;
        } catch (IOException) { return null; }
    }
    /// <summary>
    /// Returns null for any unreadable or unstable state, and a Snapshot with InWorld false when
    /// the player exists but its entity is not fully registered.
    /// </summary>
    private Snapshot ReadCore() {
        observedPlayer = 0;
        try {
            long root = Pointer(image + 0x128C0F90); if (root == 0) return null!;
            long gameContext = Pointer(root + 8), client = Pointer(gameContext + 280), shared = Pointer(client + 72);
            bool mouseCaptured = Bytes(shared + 504, 1)[0] == 1;
            long membership = Pointer(shared + 2512), players = Pointer(shared + 2520);
            if (players is < 1 or > 16) return null!;
            long player = Pointer(membership + 8); long localPlayer = 0;
            // Walks a circular list whose head is membership, with at most 32 steps. The first
            // 64-byte entry with byte 32 equal to zero provides the local player pointer at offset
            // 56. Byte 25 set on any visited entry aborts the read.
            for (int n = 0; n < 32 && player != membership; n++) {
                var entry = Bytes(player, 64); if (entry[25] != 0) return null!;
                if (entry[32] == 0) { localPlayer = BitConverter.ToInt64(entry, 56); break; }
                player = BitConverter.ToInt64(entry);
            }
            if (localPlayer == 0) return null!;
            // The player object's table entry at 240 must match a known offset, and its back
            // pointer at 456 must lead to the same shared object.
            if (Pointer(Pointer(localPlayer) + 240) != image + 0x659EDD0 || Pointer(localPlayer + 456) != shared) return null!;
            // These 24 bytes hold the registry, the context and the entity id. They are compared
            // again after each stage, and a change means the player was replaced mid-read, so the
            // result is dropped.
            var localPlayerStamp = Bytes(localPlayer + 616, 24);
            long registry = BitConverter.ToInt64(localPlayerStamp); long context = BitConverter.ToInt64(localPlayerStamp, 8); uint localId = BitConverter.ToUInt32(localPlayerStamp, 16);
            if (registry == 0 || context == 0 || (localId & 0x3FFFF) == 0x3FFFF || UInt(context + 8) == 0)
                return new(false, mouseCaptured);
            // The entity must be present in the sparse set at registry+264 and in two pools found
            // by fixed hashes before its actor pointer is used.
            if (Packed(registry + 264, localId) == null) return new(false, mouseCaptured);
            if (Packed(Pool(registry, 0xACB47B38), localId) == null) return new(false, mouseCaptured);
            long actorPool = Pool(registry, 0x85B93800); var actorPacked = Packed(actorPool, localId);
            if (actorPacked == null) return new(false, mouseCaptured);
            long actorData = Pointer(Pointer(actorPool + 80) + (actorPacked.Value >> 7) * 8);
            long actor = Pointer(actorData + (actorPacked.Value & 127) * 8); if (actor == 0) return new(false, mouseCaptured);
            var position = Bytes(Pointer(actor + 584), 24); var rotation = Bytes(Pointer(actor + 592), 8);
            // X and Z are midpoints of two stored values; for example, floats 10 and 11 give x =
            // 10.5. Y uses only the value at offset 4.
            double x = (BitConverter.ToSingle(position, 0) + BitConverter.ToSingle(position, 12)) / 2.0;
            double y = BitConverter.ToSingle(position, 4);
            double z = (BitConverter.ToSingle(position, 8) + BitConverter.ToSingle(position, 20)) / 2.0;
            double pitch = BitConverter.ToSingle(rotation), yaw = BitConverter.ToSingle(rotation, 4);
            // Summing the five values lets one finiteness check catch NaN or infinity in any of
            // them; large coordinates are also rejected.
            if (!double.IsFinite(x + y + z + pitch + yaw) || Math.Abs(x) > 32_000_000 || Math.Abs(z) > 32_000_000 || Math.Abs(y) > 10_000_000) return null!;
            if (!Bytes(localPlayer + 616, 24).SequenceEqual(localPlayerStamp) ||
                Pointer(shared + 2512) != membership) return null!;
            observedPlayer = actor; observedRegistry = registry; observedEntity = localId;
            var inventory = Inventory(actor); string dimension = "";
            // The dimension is optional. A failed read leaves it empty without discarding the
            // snapshot.
            try { dimension = Text(Pointer(actor + 496) + 32); } catch (IOException) { }
            if (!Bytes(localPlayer + 616, 24).SequenceEqual(localPlayerStamp)) return null!;
            var effects = Effects(registry, localId);
            var armor = Armor(registry, localId);
            var attributes = Attributes(registry, localId);
            if (!Bytes(localPlayer + 616, 24).SequenceEqual(localPlayerStamp)) return null!;
            return new(true, mouseCaptured, x, y, z, pitch, yaw) {
                Inventory = inventory.Items, SelectedSlot = inventory.Slot,
                Dimension = dimension, Effects = effects, Armor = armor, Attributes = attributes
            };
        } catch (IOException) { return null!; }
    }
    /// <summary>
    /// Takes readLock so that a running Read finishes before the handle closes. Later Bytes calls
    /// then throw IOException because disposed is set.
    /// </summary>
    public void Dispose() {
        lock (readLock) {
            if (disposed) return; disposed = true;
            if (handle != 0) CloseHandle(handle);
        }
    }
}
