/*
 * Manages Minecraft resource packs. It reads pack manifests, imports zipped packs after checking
 * every entry, and records pending enable/disable choices and a preferred order in two JSON files
 * under the settings folder. Apply later turns those records into rewritten
 * global_resource_packs.json files. For each file, Rewrite adds or removes entries and Reorder
 * then permutes the managed ones, and every target is computed before any is written. All writes
 * go through Atomic, and a failed Apply puts back the files it already replaced and restores the
 * pending records so the call can be retried.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Coastal;

/// <summary>
/// Read sets Id in Guid.ToString form and checks that Version has three non-negative parts.
/// </summary>
sealed record ResourcePack(string Id, string Name, int[] Version, string Folder);
static class ResourcePacks
{
    static string PendingFile => Path.Combine(Settings.Folder, "pack-changes.json");
    static string OrderFile => Path.Combine(Settings.Folder, "pack-order.json");
    /// <summary>
    /// A missing file or a JSON null both give an empty order.
    /// </summary>
    internal static string[] Order() =>
        File.Exists(OrderFile) ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(OrderFile))
            ?? Array.Empty<string>() : Array.Empty<string>();
    /// <summary>
    /// GUIDs are compared as values, so no casing or brace form of the built-in pack's id passes.
    /// </summary>
    static bool ValidManagedId(string id) =>
        Guid.TryParse(id, out var guid) &&
        guid != Guid.Parse(HomeInstaller.PackId);
    internal static void SetOrder(string[] ids)
    {
        // Duplicates are detected on parsed GUIDs, so "{ABC…}" and "abc…" count as the same pack.
        if (ids.Any(id => !ValidManagedId(id)) || ids.Select(id =>
            Guid.Parse(id)).Distinct().Count() != ids.Length)
            throw new InvalidDataException("Invalid pack order.");
        Directory.CreateDirectory(Settings.Folder);
        // Ids are stored in canonical form so they match the keys Reorder builds.
        Atomic(OrderFile, JsonSerializer.Serialize(ids.Select(id => Guid.Parse(id).ToString())));
    }
    internal static JsonArray Reorder(JsonArray input, string[] order)
    {
        if (order.Any(id => !ValidManagedId(id)) || order.Select(Guid.Parse).Distinct().Count() != order.Length)
            throw new InvalidDataException("Invalid pack order.");
        // Working on a clone leaves the caller's array unchanged.
        var output = (JsonArray)input.DeepClone();
        // Keys are normalized through CanonicalId, so any casing or brace form of a GUID in the
        // game file matches its entry in the order.
        var rank = order.Select((id, i) => (id, i)).ToDictionary(p => CanonicalId(p.id), p => p.i, StringComparer.OrdinalIgnoreCase);
        // These are the indices of entries named in the order. Unnamed entries, null ones
        // included, keep their positions.
        var managed = Enumerable.Range(0, output.Count).Where(i => rank.ContainsKey(CanonicalId((string?)output[i]?["pack_id"])))
            .ToArray();
        // Entries are cloned because a JsonNode can have only one parent. OrderBy is stable, so
        // repeated copies of one pack keep their relative order.
        var sorted = managed.Select(i => output[i]!.DeepClone()).OrderBy(e => rank[CanonicalId((string)e["pack_id"]!)]).ToArray();
        // Managed entries are written back into the managed slots only. Example: input [A, X, B]
        // with order [B, A] gives managed slots 0 and 2, sorted [B, A], and output [B, X, A].
        for (var i = 0; i < managed.Length; i++) output[managed[i]] = sorted[i]!;
        return output;
    }

    internal static ResourcePack Read(string folder)
    {
        // Both the pack folder and its manifest are checked, before anything is read.
        HomeInstaller.RejectLink(folder);
        var manifest = Path.Combine(folder, "manifest.json");
        HomeInstaller.RejectLink(manifest);
        var json = File.ReadAllText(manifest);
        // The manifest may contain comments and trailing commas.
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var n = JsonNode.Parse(json, documentOptions: options)!;
        // The uuid is normalized here, so Ids compare equal however the manifest writes them.
        var id = Guid.Parse(n["header"]!["uuid"]!.GetValue<string>()).ToString();
        var version = JsonSerializer.Deserialize<int[]>(n["header"]!["version"])!;
        // A pack is accepted only with a three-part non-negative version and at least one module
        // of type "resources".
        if (version.Length != 3 || version.Any(x => x < 0) ||
            n["modules"] is not JsonArray modules ||
            !modules.Any(m => m?["type"]?.GetValue<string>() == "resources"))
            throw new InvalidDataException("Not a resource pack.");
        // A missing header field throws something other than InvalidDataException, and callers
        // catch those types too.
        return new ResourcePack(id, n["header"]!["name"]!.GetValue<string>(), version, folder);
    }

    internal static ResourcePack[] Installed()
    {
        var packs = Path.Combine(
            HomeInstaller.ResolveDataRoot(HomeInstaller.Locations().Storage, 0), "resource_packs");
        HomeInstaller.RejectLink(packs);
        // A missing resource_packs folder means no packs are installed, not an error.
        if (!Directory.Exists(packs)) return Array.Empty<ResourcePack>();
        // Unreadable or non-pack folders become null and are dropped, and the built-in pack is
        // filtered out.
        return Directory.GetDirectories(packs).Select(folder =>
        {
            try
            {
                return Read(folder);
            }
            catch (Exception exception) when (exception is IOException or JsonException or FormatException
                or InvalidOperationException or NullReferenceException or UnauthorizedAccessException
                or InvalidDataException)
            {
                return null;
            }
        }).Where(pack => pack != null && pack.Id != HomeInstaller.PackId).Cast<ResourcePack>().ToArray();
    }

    /// <summary>
    /// This maps a canonical pack id to the desired enabled state. A missing or null file gives an
    /// empty map.
    /// </summary>
    internal static Dictionary<string, bool> Changes() =>
        File.Exists(PendingFile) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(PendingFile))
            ?? new() : new();

    internal static void Set(string id, bool enabled)
    {
        if (!ValidManagedId(id))
            throw new InvalidDataException("Invalid managed pack identity.");
        var changes = Changes();
        // The last call wins for each pack, and the key is normalized so differently written ids
        // share one entry.
        changes[Guid.Parse(id).ToString()] = enabled;
        Directory.CreateDirectory(Settings.Folder);
        Atomic(PendingFile, JsonSerializer.Serialize(changes));
    }

    internal static JsonArray Rewrite(JsonArray original, IReadOnlyDictionary<string, bool> changes,
        ResourcePack[] packs)
    {
        var result = (JsonArray)original.DeepClone();
        // Every entry's pack_id must be a string before any change is applied, so a malformed file
        // aborts with nothing altered.
        foreach (var node in result)
            if (node?["pack_id"] is not JsonValue value || !value.TryGetValue<string>(out _))
                throw new InvalidDataException("Invalid global pack list; no changes applied.");
        foreach (var (id, enabled) in changes)
        {
            if (!ValidManagedId(id)) throw new InvalidDataException("Invalid managed pack identity.");
            // Enabling requires exactly one installed pack with this id, because its version is
            // copied into the entry. Disabling needs no pack.
            var pack = enabled ? (packs.Where(p => p.Id == id).ToArray() is [var single] ? single
                : throw new IOException("An enabled pack is missing or duplicated. Open Resource packs to review it.")) : null;
            // The loop runs backwards so RemoveAt does not skip entries. It removes every copy, in
            // any casing or brace form.
            for (var i = result.Count - 1; i >= 0; i--)
                if (string.Equals(CanonicalId((string?)result[i]!["pack_id"]!), id, StringComparison.OrdinalIgnoreCase))
                    result.RemoveAt(i);
            // An enabled pack is re-added at the end. For example, enabling B on [A, C] gives [A,
            // C, B] until Reorder runs.
            if (pack != null) result.Add(new JsonObject { ["pack_id"] = id,
                ["version"] = JsonSerializer.SerializeToNode(pack.Version) });
        }
        return result;
    }

    internal static void Apply()
    {
        // With nothing pending there is nothing to do, even if the game is running.
        if (!File.Exists(PendingFile) && !File.Exists(OrderFile)) return;
        if (HomeInstaller.GameRunning()) throw new IOException("Close Minecraft to apply resource packs.");
        var changes = Changes();
        var packs = Installed();
        // Profile paths are mapped to data roots and deduplicated case-insensitively, so a shared
        // root's file is rewritten only once.
        var targets = HomeInstaller.Locations().Profiles.Select(path =>
                HomeInstaller.ResolveDataRoot(path, 0))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select(root =>
            {
                var file = Path.Combine(root, "minecraftpe", "global_resource_packs.json");
                HomeInstaller.RejectLink(file);
                // An absent file is treated as an empty list. Its null original means rollback
                // deletes the file instead of restoring it.
                var original = File.Exists(file) ? File.ReadAllText(file) : null;
                // Reorder runs after Rewrite, so newly appended entries also take their ranked
                // position.
                var rewritten = Reorder(Rewrite(JsonNode.Parse(original ?? "[]")!.AsArray(), changes, packs),
                    Order());
                return (file, original, rewritten: rewritten.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }).ToArray();
        // The journal records each file's previous contents before the first write, and the error
        // message points to it if rollback also fails.
        var journal = Path.Combine(Settings.Folder, "backups", "resource-packs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(journal);
        File.WriteAllText(Path.Combine(journal, "restore.json"),
            JsonSerializer.Serialize(targets.Select(target => new { file = target.file, previous = target.original }),
                new JsonSerializerOptions { WriteIndented = true }));
        // The pending files are captured now because they are deleted after the writes and may
        // need to be restored.
        var startingPending = new[] { PendingFile, OrderFile }.Where(File.Exists)
            .ToDictionary(p => p, File.ReadAllText);
        var completed = new List<(string file, string? original)>();
        try
        {
            foreach (var target in targets)
            {
                Atomic(target.file, target.rewritten);
                // A file is recorded only after its write succeeds, so rollback touches only
                // replaced files.
                completed.Add((target.file, target.original));
            }
            // File.Delete does not throw for a missing file, so either pending file may be absent.
            File.Delete(PendingFile);
            File.Delete(OrderFile);
        }
        catch (Exception primaryFailure)
        {
            var cleanupFailures = new List<Exception> { primaryFailure };
            // Replaced files are undone newest first. A target that did not exist before is
            // deleted.
            foreach (var restore in completed.AsEnumerable().Reverse())
            {
                try
                {
                    if (restore.original == null) File.Delete(restore.file);
                    else Atomic(restore.file, restore.original);
                }
                catch (Exception exception) { cleanupFailures.Add(exception); }
            }
            // Pending marks are the retry state; restore them if deletion already began.
            foreach (var mark in startingPending)
            {
                try { Atomic(mark.Key, mark.Value); }
                catch (Exception exception) { cleanupFailures.Add(exception); }
            }
            // If only the original failure occurred, it is rethrown unchanged. Otherwise every
            // failure is reported together.
            if (cleanupFailures.Count > 1)
                throw new AggregateException("Pack changes failed. Recovery details are saved in " + journal,
                    cleanupFailures);
            throw;
        }
    }

    static void Atomic(string path, string value)
    {
        HomeInstaller.RejectLink(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, so the move replaces the target within one
        // directory.
        var temp = path + ".coastal.tmp";
        HomeInstaller.RejectLink(temp);
        File.WriteAllText(temp, value);
        // Overwrite is true, so the existing file is replaced in one move, not deleted first.
        File.Move(temp, path, true);
    }

    internal static ResourcePack Import(string archive, string root)
    {
        HomeInstaller.RejectLink(root);
        Directory.CreateDirectory(root);
        // Staging inside root keeps the final Directory.Move within the same folder tree. The
        // random name avoids clashing with other imports.
        var stage = Path.Combine(root, ".import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            using var z = System.IO.Compression.ZipFile.OpenRead(archive);
            // The archive is rejected before anything is extracted if it has more than 20,000
            // entries.
            if (z.Entries.Count > 20_000)
                throw new InvalidDataException("Pack has too many files.");
            long total = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in z.Entries)
            {
                // Backslashes are normalized so the segment checks see every separator.
                var raw = entry.FullName.Replace('\\', '/');
                // Directory entries are skipped, because folders are created from file paths.
                if (raw.EndsWith('/')) continue;
                // Empty, "." or ".." segments, invalid filename characters, and trailing dots or
                // spaces are rejected, as is any path seen before in any casing.
                if (raw.Split('/').Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." ||
                    p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    p.EndsWith('.') || p.EndsWith(' ')) || !seen.Add(raw))
                    throw new InvalidDataException("Pack contains an unsafe or duplicate path.");
                // checked guards the running total against overflow. The limits are 512 MiB total
                // (536,870,912 bytes) and 128 MiB per entry.
                total = checked(total + entry.Length);
                if (total > 512L << 20 || entry.Length > 128L << 20)
                    throw new InvalidDataException("Pack exceeds the import size limit.");
                var target = Path.Combine(stage, raw);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = entry.Open();
                // CreateNew fails rather than overwriting an existing file.
                using var output = new FileStream(target, FileMode.CreateNew);
                var buffer = new byte[65536];
                long read = 0;
                // The declared length is enforced while copying, since the archive's header values
                // are not proven by the data itself.
                for (int n; (n = input.Read(buffer)) > 0;)
                {
                    read += n;
                    if (read > entry.Length || read > 128L << 20)
                        throw new InvalidDataException("Pack entry exceeds its declared size.");
                    output.Write(buffer, 0, n);
                }
                if (read != entry.Length)
                    throw new InvalidDataException("Pack entry is truncated.");
            }
            // The manifest must sit at the archive's top level for Read to find it.
            var pack = Read(stage);
            if (pack.Id == HomeInstaller.PackId)
                throw new IOException("Coastal's built-in pack cannot be replaced here.");
            // Folders that fail to read are ignored. Only one whose id matches the new pack blocks
            // the import.
            foreach (var existingFolder in Directory.GetDirectories(root).Where(f => f != stage))
            {
                ResourcePack? existing = null;
                try { existing = Read(existingFolder); }
                catch (Exception exception) when (exception is IOException or JsonException
                    or FormatException or InvalidOperationException or NullReferenceException
                    or UnauthorizedAccessException or InvalidDataException)
                {
                }
                if (existing?.Id == pack.Id)
                    throw new IOException("This pack is already installed. Remove or update it through Minecraft first.");
            }
            // The destination name comes from the pack id, so a second import of the same pack
            // finds this folder.
            var final = Path.Combine(root, "CoastalImported-" + pack.Id);
            if (Directory.Exists(final))
                throw new IOException("Import destination already exists.");
            // After a successful move the stage no longer exists, so finally does not delete the
            // imported pack.
            Directory.Move(stage, final);
            return pack with { Folder = final };
        }
        finally
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    /// <summary>
    /// A GUID becomes its lowercase hyphenated form. Any other string is returned as is, and null
    /// becomes "".
    /// </summary>
    internal static string CanonicalId(string id) => Guid.TryParse(id, out var g) ? g.ToString() : id ?? "";
}
