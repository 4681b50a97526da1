/*
 * Runs the home-pack installer against a throwaway temp folder and reports the result as 0 or 1,
 * writing a pass or failure text file next to the executable. Install, reinstall, deactivate and
 * preflight-failure steps run in sequence on shared folders, so each check depends on the state
 * left by the previous step. Check and ExpectFailure turn failed expectations into exceptions, and
 * a single catch in Run handles them.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Coastal;

internal static class InstallerTests
{
    public static int Run()
    {
        // A GUID-named folder keeps runs apart, and because every path below sits inside it, the
        // finally block can remove everything recursively.
        var test = Path.Combine(Path.GetTempPath(), "CoastalInstallerTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(test);
        try
        {
            // The null-forgiving operator means a missing resource throws here, which the catch
            // turns into result 1.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Coastal.HomePack")!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var bytes = memory.ToArray();
            var storage = Path.Combine(test, "Shared");
            var profile = Path.Combine(test, "Profile");
            var backups = Path.Combine(test, "Backups");
            // The path climbs out of a folder that does not exist, so normalization must not
            // depend on existing directories.
            Check(HomeInstaller.ResolveDataRoot(Path.Combine(test, "missing", "..", "new"), 0) == Path.Combine(test, "new"), "normalize absent data folder");

            var activationFile = Path.Combine(profile, "minecraftpe", "global_resource_packs.json");
            Directory.CreateDirectory(Path.GetDirectoryName(activationFile)!);
            // The extra "custom" field and the foreign pack id let later checks confirm ordering
            // and that unknown metadata survives the merge.
            File.WriteAllText(activationFile, "[{\"pack_id\":\"other-pack\",\"version\":[1,2,3],\"custom\":true}]");
            HomeInstaller.InstallAt(storage, [profile, storage], bytes, backups, false, true);
            var activation = JsonNode.Parse(File.ReadAllText(activationFile))!.AsArray();
            Check(activation.Count == 2 && activation[0]!["pack_id"]!.GetValue<string>() == "9a62eb82-fb92-4a65-83cb-73e090e46677", "activation order");
            Check(activation[1]!["custom"]!.GetValue<bool>(), "preserve metadata");
            Check(activation[0]!["version"]!.ToJsonString() == "[0,3,1]", "current version");
            Check(Directory.GetFiles(backups, "activation-*.json", SearchOption.AllDirectories).Any(file => File.ReadAllText(file) == "[{\"pack_id\":\"other-pack\",\"version\":[1,2,3],\"custom\":true}]"), "exact backup");

            var installed = Path.Combine(storage, "resource_packs", "CoastalClientHome");
            Check(File.Exists(Path.Combine(installed, "ui", "start_screen.json")), "pack installed");
            // A second identical install must create no new backup folder, so an unchanged install
            // writes nothing.
            var backupCount = Directory.GetDirectories(backups).Length;
            HomeInstaller.InstallAt(storage, [profile, storage], bytes, backups, false, true);
            Check(Directory.GetDirectories(backups).Length == backupCount, "idempotent installation");

            // A stray file plus an altered UI file show whether the next install replaces the
            // whole directory rather than overlaying it, and whether the old copy is backed up
            // exactly once.
            File.WriteAllText(Path.Combine(installed, "old-marker.txt"), "prior pack");
            File.WriteAllText(Path.Combine(installed, "ui", "start_screen.json"), "old UI");
            HomeInstaller.InstallAt(storage, [profile], bytes, backups, false, true);
            Check(!File.Exists(Path.Combine(installed, "old-marker.txt")), "replaces old pack directory");
            Check(Directory.GetFiles(backups, "old-marker.txt", SearchOption.AllDirectories).Length == 1, "old pack backed up");

            // Two changes are expected for this state, then zero on the repeat because nothing is
            // left to remove.
            Check(HomeInstaller.DeactivateAt([profile, storage], backups) == 2, "session cleanup count");
            var session = JsonNode.Parse(File.ReadAllText(activationFile))!.AsArray();
            Check(session.Count == 1 && session[0]!["pack_id"]!.GetValue<string>() == "other-pack" && session[0]!["custom"]!.GetValue<bool>(), "session cleanup preserves other packs");
            Check(HomeInstaller.DeactivateAt([profile, storage], backups) == 0, "repeat cleanup makes no change");
            // With the last argument false, the install repairs files without reactivating. The
            // following install reactivates so the preflight test starts from an active state.
            HomeInstaller.InstallAt(storage, [profile], bytes, backups, false, false);
            Check(JsonNode.Parse(File.ReadAllText(activationFile))!.AsArray().Count == 1, "repair does not activate");
            HomeInstaller.InstallAt(storage, [profile], bytes, backups, false, true);

            var manifestBefore = File.ReadAllBytes(Path.Combine(installed, "manifest.json"));
            // Corrupt settings must make the install throw before touching anything, leaving both
            // this file and the pack manifest byte-for-byte unchanged.
            File.WriteAllText(activationFile, "invalid json");
            ExpectFailure(() => HomeInstaller.InstallAt(storage, [profile], bytes, backups, false, true), "malformed activation");
            Check(File.ReadAllText(activationFile) == "invalid json", "malformed file left untouched");
            Check(File.ReadAllBytes(Path.Combine(installed, "manifest.json")).SequenceEqual(manifestBefore), "pack unchanged on preflight error");

            // Two entries for the same id merge into a single entry.
            const string duplicateActivation = "[{\"pack_id\":\"9a62eb82-fb92-4a65-83cb-73e090e46677\",\"version\":[0,1,0]},{\"pack_id\":\"9a62eb82-fb92-4a65-83cb-73e090e46677\",\"version\":[0,1,0]}]";
            Check(JsonNode.Parse(HomeInstaller.Merge(duplicateActivation, new JsonArray(0, 2, 0)))!.AsArray().Count == 1, "duplicate activation removed");

            using (var attack = new MemoryStream())
            {
                // leaveOpen keeps the memory stream alive, and disposing the archive first
                // completes it before ToArray reads the bytes.
                using (var zipStream = new ZipArchive(attack, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(zipStream.CreateEntry("../outside.txt").Open())) writer.Write("bad");
                // The "../" entry would write outside the pack folder, so the install must reject
                // it.
                ExpectFailure(() => HomeInstaller.InstallAt(storage, [profile], attack.ToArray(), backups, false, true), "archive traversal rejected");
            }

            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "installer-test-result.txt"), "PASS: installation, activation ordering, metadata preservation, exact backups, idempotence, upgrade, malformed-settings protection, duplicate handling, archive traversal protection, session cleanup, idempotent cleanup, inactive repair.");
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "installer-test-result.txt"), exception.ToString());
            return 1;
        }
        finally { Directory.Delete(test, true); }
    }

    /// <summary>
    /// Throwing stops the run at the first failed expectation, and its label reaches the result
    /// file.
    /// </summary>
    private static void Check(bool value, string label)
    {
        if (!value) throw new Exception($"Failed: {label}");
    }

    private static void ExpectFailure(Action action, string label)
    {
        try { action(); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException) { return; }
        throw new Exception($"Expected rejection: {label}");
    }
}
