/*
 * Installs a bundled resource pack into Minecraft Bedrock's data folders as the home screen, can
 * activate it in each profile's global resource-pack list, and can later remove that activation.
 * Locations finds the shared pack storage and the profile roots. InstallAt reads and checks the
 * whole zip bundle in memory and plans every file and settings change before touching disk. It
 * then applies them with a backup folder and an undo stack that reverses finished steps if a later
 * one fails. DeactivateAt reverses only the settings change, backing up each file before it
 * writes, and RejectLink refuses to write through any redirected path component.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Coastal;

internal static class HomeInstaller
{
    /// <summary>
    /// Settings entries are matched against this case-insensitively, but pack manifest uuids must
    /// match it exactly.
    /// </summary>
    internal const string PackId = "9a62eb82-fb92-4a65-83cb-73e090e46677";

    internal static bool GameRunning()
    {
        // Each returned Process holds a handle, so every one is disposed in the finally whatever
        // the result.
        Process[] processes = Process.GetProcessesByName("Minecraft.Windows");
        try { return processes.Length != 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Storage is where resource packs live; Profiles are the roots whose minecraftpe folders hold
    /// activation settings. The per-user layout is preferred over the single LocalState folder.
    /// </summary>
    internal static (string Storage, string[] Profiles) Locations()
    {
        var packageUsers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Minecraft Bedrock", "Users");
        var unpackaged = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", "Microsoft.MinecraftUWP_8wekyb3d8bbwe", "LocalState", "games", "com.mojang");
        if (Directory.Exists(packageUsers))
        {
            string shared = Path.Combine(packageUsers, "Shared", "games", "com.mojang");
            // A per-user root is kept only if it already has a minecraftpe folder; the shared root
            // is always appended, and paths differing only in case collapse to one.
            return (shared, [.. Directory.GetDirectories(packageUsers)
                .Select(path => Path.Combine(path, "games", "com.mojang"))
                .Where(path => Directory.Exists(Path.Combine(path, "minecraftpe")))
                .Append(shared).Distinct(StringComparer.OrdinalIgnoreCase)]);
        }
        if (Directory.Exists(unpackaged))
        {
            return (unpackaged, [unpackaged]);
        }
        throw new IOException("Minecraft's data folder was not found. Run Minecraft once to finish its first-time setup, then reopen Coastal.");
    }

    /// <summary>
    /// The embedded bundle is copied into a byte array so InstallAt can open it as a seekable zip;
    /// backups go under the settings folder.
    /// </summary>
    public static string Install(bool activate = true)
    {
        if (GameRunning()) throw new InvalidOperationException("Close Minecraft before changing its home screen.");
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Coastal.HomePack")
            ?? throw new IOException("The bundled Coastal home screen is missing.");
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        var (storage, profiles) = Locations();
        return InstallAt(storage, profiles, buffer.ToArray(), Path.Combine(Settings.Folder, "backups"), activate: activate);
    }

    /// <summary>
    /// Builds a new list with this pack first, carrying a copy of the given version, followed by
    /// every other entry in its original order. For example, [{"pack_id":"A"},{"pack_id":PackId}]
    /// becomes [{PackId, version}, {"pack_id":"A"}]. Any entry without a string pack_id aborts the
    /// whole merge.
    /// </summary>
    internal static string Merge(string input, JsonArray version)
    {
        if (JsonNode.Parse(input) is not JsonArray entries)
            throw new InvalidDataException("Global resource-pack settings must be a JSON array.");
        var result = new JsonArray(new JsonObject { ["pack_id"] = PackId, ["version"] = version.DeepClone() });
        foreach (var entry in entries)
        {
            if (entry is not JsonObject obj || obj["pack_id"] is not JsonValue id || !id.TryGetValue<string>(out string? value))
                throw new InvalidDataException("A resource-pack entry is invalid; no settings were changed.");
            if (!string.Equals(value, PackId, StringComparison.OrdinalIgnoreCase)) result.Add(entry.DeepClone());
        }
        return result.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns a status message; checkGame lets callers skip the process check, and activate false
    /// limits the work to pack files.
    /// </summary>
    internal static string InstallAt(string storage, string[] profiles, byte[] bundle, string backupRoot,
        bool checkGame = true, bool activate = true)
    {
        // Links are resolved first so Distinct and later path joins see real locations; a profile
        // reached through a junction and reached directly collapses to one.
        storage = ResolveDataRoot(storage);
        profiles = [.. profiles.Select(path => ResolveDataRoot(path))];
        backupRoot = ResolveDataRoot(backupRoot);
        // Validate and prepare every change before replacing anything.
        using var archive = new ZipArchive(new MemoryStream(bundle), ZipArchiveMode.Read);
        // Keys ignore case, so two zip entries differing only in case make Add throw instead of
        // overwriting each other.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            string name = entry.FullName.Replace('\\', '/');
            // Directory entries carry no data; folders are recreated from file paths when staging.
            if (name.EndsWith('/')) continue;
            // Rejects rooted names, "." and ".." segments and drive-style colons so every entry
            // stays inside the stage folder.
            if (name.StartsWith('/') ||
                name.Split('/').Any(part => part == ".." || part == "." || part.Contains(':')))
                throw new InvalidDataException("Invalid path inside home-screen bundle.");
            using var input = entry.Open();
            using var output = new MemoryStream();
            input.CopyTo(output);
            files.Add(name, output.ToArray());
        }
        if (files.TryGetValue(@"ui/start_screen.json", out byte[]? hero))
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            string exactName = $"Coastal Client v{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}";
            string heroJson = System.Text.Encoding.UTF8.GetString(hero);
            files[@"ui/start_screen.json"] = System.Text.Encoding.UTF8.GetBytes(
                Regex.Replace(heroJson, @"Coastal Client v\d+\.\d+\.\d+", exactName));
        }
        if (!files.TryGetValue(@"manifest.json", out byte[]? manifestBytes))
            throw new InvalidDataException("Pack manifest missing.");
        var manifest = JsonNode.Parse(manifestBytes)!;
        // An exact, case-sensitive check; a manifest for any other pack stops the install before
        // anything is written.
        if (manifest[@"header"]?[@"uuid"]?.GetValue<string>() != PackId)
            throw new InvalidDataException("Unexpected pack identity.");
        var version = manifest[@"header"]?[@"version"] as JsonArray
            ?? throw new InvalidDataException("Pack version missing.");
        // Accepts exactly three non-negative integers, such as [1,2,3]; [1,2] or [1,-1,0] is
        // rejected.
        if (version.Count != 3 || version.Any(x => x is not JsonValue v || !v.TryGetValue<int>(out int n) || n < 0))
            throw new InvalidDataException("Invalid pack version.");

        // With activate false the Where drops every profile, so configs is empty and no settings
        // file is read or written. Item4 is true only when the merged list differs from the
        // current one as JSON, ignoring formatting.
        var configs = profiles.Where(_ => activate).Distinct(StringComparer.OrdinalIgnoreCase).Select(root =>
        {
            string config = Path.Combine(root, "minecraftpe", "global_resource_packs.json");
            RejectLink(config);
            byte[]? original = File.Exists(config) ? File.ReadAllBytes(config) : null;
            // A missing settings file is treated as an empty list, so the result holds just this
            // pack.
            string input = original is null ? "[]" : File.ReadAllText(config);
            string output = Merge(input, version);
            return (config, original, output,
                !JsonNode.DeepEquals(JsonNode.Parse(input), JsonNode.Parse(output)));
        }).ToArray();

        string allPacks = Path.Combine(storage, "resource_packs");
        RejectLink(allPacks);
        var existing = new List<string>();
        // Finds every installed folder whose manifest names this pack, wherever it was placed, so
        // each copy is updated.
        if (Directory.Exists(allPacks))
            foreach (string directory in Directory.GetDirectories(allPacks))
            {
                string manifestPath = Path.Combine(directory, "manifest.json");
                if (!File.Exists(manifestPath)) continue;
                try { if (JsonNode.Parse(File.ReadAllText(manifestPath))?[@"header"]?[@"uuid"]?.GetValue<string>() == PackId) existing.Add(directory); }
                catch (JsonException) { }
            }
        // With no copy found, the fixed folder is used, but only if it is free; an existing folder
        // here lacks this pack's uuid.
        if (existing.Count == 0)
        {
            string ownFolder = Path.Combine(allPacks, "CoastalClientHome");
            if (Directory.Exists(ownFolder))
                throw new IOException("CoastalClientHome is occupied by an unrelated pack; no files were changed.");
            existing.Add(ownFolder);
        }
        // A target needs rewriting if any bundle file is missing or has different bytes; extra
        // files already in the target are not considered.
        string[] changedTargets = existing.Where(target => files.Any(file =>
            !File.Exists(Path.Combine(target, file.Key)) ||
            !File.ReadAllBytes(Path.Combine(target, file.Key)).SequenceEqual(file.Value))).ToArray();
        foreach (string target in existing) RejectLink(target);
        // Nothing differs, so no backup folder is created and nothing is written.
        if (changedTargets.Length == 0 && !configs.Any(c => c.Item4))
            return activate ? "Coastal home screen is installed and active." : "Coastal home-screen files are installed; activation is unchanged.";
        // Checked again because preparation takes time and the game may have started meanwhile.
        if (checkGame && GameRunning()) throw new IOException("Minecraft started during preparation. Close it before applying Coastal.");

        // The timestamp orders backups and the GUID keeps two runs in the same second apart.
        string backup = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        var undo = new Stack<Action>();
        // Shared by pack captures and activation backups so their names in the backup folder never
        // collide.
        int captureCount = 0;
        try
        {
            foreach (string target in changedTargets)
            {
                Directory.CreateDirectory(allPacks);
                // Staging inside the packs folder keeps the final Directory.Move a rename within
                // one parent folder.
                string stage = Path.Combine(allPacks, ".coastal-stage-" + Guid.NewGuid().ToString("N"));
                try
                {
                    foreach (var file in files)
                    {
                        string destination = Path.Combine(stage, file.Key);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.WriteAllBytes(destination, file.Value);
                    }
                    string? captured = null;
                    if (Directory.Exists(target))
                    {
                        // The restore map line is written before the move, so a folder captured
                        // just before a failure is still listed.
                        captured = Path.Combine(backup, "pack-" + (captureCount++));
                        File.AppendAllText(Path.Combine(backup, "restore-map.txt"), captured + " => " + target + Environment.NewLine);
                        Directory.Move(target, captured);
                    }
                    // Pushed before the stage move, so if that move fails the undo still puts the
                    // captured folder back.
                    undo.Push(() =>
                    {
                        if (Directory.Exists(target)) Directory.Delete(target, true);
                        if (captured != null) Directory.Move(captured, target);
                    });
                    Directory.Move(stage, target);
                }
                finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            }
            foreach (var config in configs.Where(c => c.Item4))
            {
                string name = "activation-" + (captureCount++) + ".json";
                if (config.Item2 != null) File.WriteAllBytes(Path.Combine(backup, name), config.Item2);
                File.AppendAllText(Path.Combine(backup, "restore-map.txt"), name + " => " + config.Item1 + (config.Item2 == null ? " (did not previously exist)" : "") + Environment.NewLine);
                // Undo deletes a settings file this run created, or writes back the original
                // bytes.
                undo.Push(() => { if (config.Item2 == null) File.Delete(config.Item1); else AtomicWrite(config.Item1, config.Item2); });
                AtomicWrite(config.Item1, System.Text.Encoding.UTF8.GetBytes(config.Item3));
            }
        }
        catch
        {
            var rollbackErrors = new List<Exception>();
            // Pops in reverse order so the latest change is undone first; every action runs even
            // if an earlier one throws.
            while (undo.TryPop(out Action? action))
            {
                try { action(); } catch (Exception error) { rollbackErrors.Add(error); }
            }
            // Partial rollback is reported with the backup path; a clean rollback rethrows the
            // original error unchanged.
            if (rollbackErrors.Count > 0)
                throw new IOException("Installation failed and could not fully roll back. Backups: " + backup, new AggregateException(rollbackErrors));
            throw;
        }
        return (activate ? "Coastal home screen installed and activated. " : "Coastal home-screen files installed without activation. ") + "Previous files backed up in " + backup;
    }

    /// <summary>
    /// Removes this pack from every profile's activation list while keeping the installed files;
    /// returns how many settings files changed.
    /// </summary>
    internal static int Deactivate()
    {
        if (GameRunning()) throw new IOException("Minecraft must close before ending the Coastal home-screen session.");
        return DeactivateAt(Locations().Profiles, Path.Combine(Settings.Folder, "backups"));
    }

    internal static int DeactivateAt(string[] profiles, string backupRoot)
    {
        var plan = new List<(string Config, byte[] Original, byte[] Replacement)>();
        // Every file is parsed and checked before any write, so one invalid file leaves all files
        // untouched.
        foreach (string root in profiles.Select(path => ResolveDataRoot(path)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string config = Path.Combine(root, "minecraftpe", "global_resource_packs.json");
            RejectLink(config);
            // A profile with no settings file has nothing to remove.
            if (!File.Exists(config)) continue;
            byte[] original = File.ReadAllBytes(config);
            if (JsonNode.Parse(File.ReadAllText(config)) is not JsonArray packs)
                throw new InvalidDataException("Invalid global resource-pack settings; cleanup left the file untouched.");
            var filtered = new JsonArray();
            bool removed = false;
            foreach (var entry in packs)
            {
                if (entry is not JsonObject obj || obj["pack_id"] is not JsonValue id || !id.TryGetValue<string>(out string? value))
                    throw new InvalidDataException("Invalid resource-pack entry; cleanup left the file untouched.");
                if (string.Equals(value, PackId, StringComparison.OrdinalIgnoreCase)) removed = true;
                else filtered.Add(entry.DeepClone());
            }
            // Only files that actually listed this pack are rewritten.
            if (removed) plan.Add((config, original, System.Text.Encoding.UTF8.GetBytes(filtered.ToJsonString(new JsonSerializerOptions { WriteIndented = true }))));
        }
        // No matches means no backup folder is created.
        if (plan.Count == 0) return 0;
        string backup = Path.Combine(ResolveDataRoot(backupRoot), "session-cleanup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        int writes = 0;
        try
        {
            for (int i = 0; i < plan.Count; i++)
            {
                // The original bytes are saved before each write, so the backup always covers a
                // changed file.
                File.WriteAllBytes(Path.Combine(backup, $"activation-{i}.json"), plan[i].Original);
                File.AppendAllText(Path.Combine(backup, "restore-map.txt"), $"activation-{i}.json => {plan[i].Config}{Environment.NewLine}");
                AtomicWrite(plan[i].Config, plan[i].Replacement);
                writes++;
            }
        }
        catch
        {
            // Restores only the files already replaced; the one that failed was never overwritten.
            for (int i = 0; i < writes; i++) AtomicWrite(plan[i].Config, plan[i].Original);
            throw;
        }
        return plan.Count;
    }

    /// <summary>
    /// Writes to a uniquely named sibling file and then moves it over the target, so readers see
    /// either the old or the new content.
    /// </summary>
    private static void AtomicWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".coastal-" + Guid.NewGuid().ToString("N");
        // If the write or move fails, the finally removes the leftover temporary file.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Walks from the full path up to the drive root and throws if any existing component is a
    /// reparse point; components that do not exist yet are skipped.
    /// </summary>
    internal static void RejectLink(string path)
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
        {
            if ((Directory.Exists(current.FullName) || File.Exists(current.FullName))
                && (File.GetAttributes(current.FullName) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Cannot install through a redirected path: " + current.FullName);
        }
    }

    /// <summary>
    /// Rebuilds the path one component at a time, swapping each linked directory for its final
    /// target. For example, C:\A\B\C where B links to D:\X resolves to D:\X\C. Recursion handles
    /// links inside a target, capped at 32 levels.
    /// </summary>
    internal static string ResolveDataRoot(string path, int depth = 0)
    {
        if (depth > 32) throw new IOException("Minecraft data path contains too many redirects.");
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full)!;
        string current = root;
        foreach (string part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            var info = new DirectoryInfo(current);
            // DirectoryInfo.Exists is true only for directories, so a linked file is not resolved
            // here.
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                string target = info.ResolveLinkTarget(true)?.FullName
                    ?? throw new IOException("Cannot resolve Minecraft data folder: " + current);
                current = ResolveDataRoot(target, depth + 1);
            }
        }
        return Path.GetFullPath(current);
    }
}
