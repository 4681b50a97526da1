/*
 * Runs a sequence of self-checks over the program's subsystems, throwing InvalidOperationException
 * with a descriptive message at the first broken expectation. It returns 0 only when every check
 * passes. Most checks build small inputs in memory, call one subsystem and compare the result with
 * expected values through Require. The UDP ping check pairs a loopback listener task with a real
 * query. The resource pack, server list, settings backup and HUD pack checks share one temporary
 * directory, which is deleted afterwards even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Coastal;

internal static class ExpansionChecks
{
    /// <summary>
    /// Runs every check in order and stops at the first failure, since Require and the delegated
    /// checks throw rather than return a status; the return value is therefore 0 or nothing.
    /// </summary>
    public static int Run()
    {
        TelemetryChecks.Run();
        WaypointChecks.Run();
        PlayModes.Check();
        RecoveryBudget.Check();
        // The asynchronous checks are blocked on synchronously so that their exceptions surface
        // here and halt the run like any other failed check.
        DiscordChecks.Run().GetAwaiter().GetResult();
        if (!HelpContent.Search("restart").Any() || HelpContent.Search("not-a-real-help-topic").Any()) throw new InvalidOperationException("Help search failed.");
        // Compass headings are expected to wrap, so 450 degrees behaves like 90 and both must map
        // to "W", while -90 maps to "E".
        Require(WorldMetrics.Facing(0) == "S" && WorldMetrics.Facing(-90) == "E" && WorldMetrics.Facing(180) == "N" && WorldMetrics.Facing(450) == "W", "Compass normalization failed.");
        var still = new GameTelemetry.Snapshot(true, true, 0, 0, 0, 0, 0);
        // Three cases around the .1 threshold: identical snapshots are not movement, a 0.1 change
        // in Y is movement, and a jump of 200 is expected to be filtered as a teleport rather than
        // counted.
        if (WorldMetrics.Moved(still, still, .1) || !WorldMetrics.Moved(still, still with { Y = .1 }, .1) || WorldMetrics.Moved(still, still with { Y = 200 }, .1))
            throw new InvalidOperationException("Stopwatch movement / teleport filtering failed.");
        var moved = new GameTelemetry.Snapshot(true, true, 1, 0, 0, 0, 0);
        // Worked case: X goes from 0 to 1 in .2 seconds, giving 5 per second. The same step over 2
        // seconds, or a 100-unit jump, must yield null rather than a speed.
        if (WorldMetrics.Speed(still, moved, .2) != 5 || WorldMetrics.Speed(still, moved, 2) is not null ||
            WorldMetrics.Speed(still, moved with { X = 100 }, .2) is not null) throw new InvalidOperationException("Speed discontinuity handling failed.");
        // A change of Dimension, or a NaN time delta, must also produce null instead of a number.
        Require(WorldMetrics.Speed(still, moved with { Dimension = "Nether" }, .2) is null && WorldMetrics.Speed(still, moved, double.NaN) is null,
            "Dimension change or invalid timing was accepted as movement.");
        // Only the id named in the filter is counted, so the total is 12 and the 30 items under
        // the other namespace are ignored; ItemName is expected to turn the path after the colon
        // into spaced title case.
        Require(WorldMetrics.Count([new("minecraft:arrow", 12), new("custom:arrow", 30)], ["minecraft:arrow"]) == 12 &&
            WorldMetrics.ItemName("coastal:menu_play") == "Menu Play", "Item counter namespaces or labels failed.");
        Require(ModuleCatalog.All.Select(m => m.Name).Distinct().Count() == ModuleCatalog.All.Length, "Duplicate module names.");
        // Compares the sorted names of HUD modules in the catalog with the keys of a fresh
        // HudProfile, so adding a HUD module to only one of them fails here.
        Require(ModuleCatalog.All.Where(m => m.IsHud).Select(m => m.Name).OrderBy(n => n).SequenceEqual(new HudProfile().Items.Keys.OrderBy(n => n)), "HUD registry and runtime differ.");
        Require(ModuleCatalog.Search("memory").Any(m => m.Name == "Memory") && ModuleCatalog.Search("working-set").Any(m => m.Name == "Memory"), "Module metadata search failed.");
        var defaults = new HudProfile();
        Require(defaults.Items["Keystrokes"].X < .01 && defaults.Items["Server ping"].Y > .9, "Public HUD arrangement missing.");
        // Fresh defaults must carry no imported font, no keybind and no favorite on any item.
        Require(defaults.Items.Values.All(i => i.ImportedFont == null && i.Keybind == 0 && !i.Favorite), "Public defaults contain personal font paths or shortcuts.");
        // Two profiles are used: one with three distinct assigned shortcuts, and one that leaves
        // two shortcuts at 0 to check that 0 counts as unassigned and is not reported as a
        // conflict.
        var keys = new HudProfile { StopwatchKey = 0x75, StopwatchResetKey = 0x76, SprintToggleKey = 0x48 };
        var numpad = new HudProfile { StopwatchKey = 0x60, StopwatchResetKey = 0, SprintToggleKey = 0 };
        Keybinds.Normalize(numpad);
        Require(numpad.StopwatchKey == 0x60 && numpad.StopwatchResetKey == 0 && Keybinds.Conflicts(numpad).Length == 0, "Numpad or unassigned shortcuts failed normalization.");
        // Available must not offer the value 0x10 and must list each key only once.
        Require(!Keybinds.Available.Contains(0x10) && Keybinds.Available.Distinct().Count() == Keybinds.Available.Length,
            "Ambiguous generic modifier shortcut exposed.");
        Keybinds.Normalize(keys);
        Require(keys.StopwatchKey == 0x75 && keys.StopwatchResetKey == 0x76 && keys.SprintToggleKey == 0x48, "Valid imported shortcuts were reset.");
        // Giving sprint the same key as the stopwatch must produce exactly one conflict; 161 is a
        // key the checks treat as reserved by the menu.
        keys.SprintToggleKey = 0x75;
        Require(Keybinds.Conflicts(keys).Length == 1, "Shortcut collision was not detected.");
        keys.SprintToggleKey = 161;
        Require(Keybinds.Conflicts(keys).Length == 1, "Reserved menu shortcut collision was not detected.");
        keys.SprintToggleKey = 0x48;
        int priorSprint = keys.SprintToggleKey;
        // TryChange is expected to apply the first delegate, detect the resulting conflict, run
        // the second delegate to restore the prior key and return false.
        Require(!Keybinds.TryChange(keys, () => keys.SprintToggleKey = keys.StopwatchKey, () => keys.SprintToggleKey = priorSprint) &&
            keys.SprintToggleKey == priorSprint, "Conflicting sprint shortcut was not rolled back.");
        // Normalize must run before indexing ModulePreferences["Profiles"], because the next line
        // expects that entry to exist.
        ModulePreferences.Normalize(keys);
        keys.ModulePreferences["Profiles"].Keybind = keys.StopwatchKey;
        Require(Keybinds.Conflicts(keys).Length == 1, "Settings shortcut collision was not detected.");
        keys.ModulePreferences["Profiles"].Keybind = 0x50;
        keys.ModulePreferences["Profiles"].Favorite = true;
        // A JSON serialize and deserialize round trip must keep both the per-module keybind and
        // the favorite flag.
        var round = JsonSerializer.Deserialize<HudProfile>(JsonSerializer.Serialize(keys))!;
        Require(round.ModulePreferences["Profiles"].Keybind == 0x50 && ModulePreferences.Favorite(round, "Profiles"), "Profile round trip lost settings shortcuts or favorites.");
        round.Items["Memory"].ImportedFont = "private-font.ttf"; round.Items["Memory"].X = .42;
        // Sharing is expected to drop the local ImportedFont path while keeping position and
        // shortcuts, and the next check confirms it works on a copy rather than clearing the font
        // on the source profile.
        var shared = ProfileSharing.Decode(ProfileSharing.Encode(round));
        Require(shared.Items["Memory"].ImportedFont == null && shared.Items["Memory"].X == .42 && shared.ModulePreferences["Profiles"].Keybind == 0x50, "Shared layout lost data or included local font paths.");
        Require(round.Items["Memory"].ImportedFont == "private-font.ttf", "Sharing changed source profile.");
        var backupSettings = new GameplaySettings { Active = "Survival", DiscordPresence = true };
        backupSettings.Profiles["Survival"].Items["Memory"].X = .37;
        // The first delegate corrupts the settings and the save delegate throws, so Transaction
        // must restore the earlier state; the IOException is swallowed here so that only the state
        // check afterwards decides the result.
        try { ProfileSharing.Transaction(backupSettings, () =>
        {
            backupSettings.Active = "broken"; backupSettings.Profiles.Clear(); backupSettings.DiscordPresence = false;
        }, () => throw new IOException("Simulated disk failure")); } catch (IOException) { }
        Require(backupSettings.Active == "Survival" && backupSettings.DiscordPresence && backupSettings.Profiles["Survival"].Items["Memory"].X == .37, "Failed save left profile settings partially changed.");
        var manage = new GameplaySettings();
        // Renaming the active default profile must move it under the new key and remove the old
        // "PvP" key instead of copying it.
        ProfileManagement.Rename(manage, "My layout", () => { });
        Require(manage.Active == "My layout" && !manage.Profiles.ContainsKey("PvP"), "Profile rename duplicated the original.");
        bool duplicateRefused = false;
        // Renaming onto an existing profile name must throw InvalidDataException and leave Active
        // unchanged.
        try { ProfileManagement.Rename(manage, "Survival", () => { }); }
        catch (InvalidDataException) { duplicateRefused = true; }
        Require(duplicateRefused && manage.Active == "My layout", "Rename overwrote an existing profile.");
        // A delete whose save delegate throws must be rolled back, leaving all three profiles in
        // place.
        try { ProfileManagement.Delete(manage, () => throw new IOException("Simulated disk failure")); }
        catch (IOException) { }
        Require(manage.Active == "My layout" && manage.Profiles.Count == 3, "Failed deletion was not rolled back.");
        // Two successful deletes reduce three profiles to one, and the third delete must then be
        // refused so that at least one profile always remains.
        ProfileManagement.Delete(manage, () => { });
        ProfileManagement.Delete(manage, () => { });
        bool lastRefused = false;
        try { ProfileManagement.Delete(manage, () => { }); }
        catch (InvalidDataException) { lastRefused = true; }
        Require(lastRefused && manage.Profiles.Count == 1, "Deleted the last profile.");
        // A full export and import of backupSettings, which the failed transaction left intact,
        // must keep the active name, the presence flag and a nested HUD position.
        var restored = ProfileSharing.ImportAll(ProfileSharing.ExportAll(backupSettings), ModulePreferences.Normalize);
        Require(restored.Active == "Survival" && restored.DiscordPresence && restored.Profiles["Survival"].Items["Memory"].X == .37, "Whole-profile backup lost settings.");
        bool unsupported = false;
        // A backup declaring Version 2 must be rejected with InvalidDataException.
        try { ProfileSharing.ImportAll("{\"Version\":2}", ModulePreferences.Normalize); }
        catch (InvalidDataException) { unsupported = true; }
        Require(unsupported, "Unsupported backup version accepted.");
        // Compresses 1,000,001 zero bytes, which produces a short string, so the size check has to
        // apply to the decompressed data; the test expects Decode to throw for this payload.
        using (var ms = new MemoryStream())
        {
            // leaveOpen is true, so disposing the GZipStream flushes the compressed data while ms
            // stays readable for ToArray.
            using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, true))
                gz.Write(new byte[1_000_001]);
            bool oversized = false;
            try { ProfileSharing.Decode("COASTAL1:" + Convert.ToBase64String(ms.ToArray())); }
            catch (InvalidDataException) { oversized = true; }
            Require(oversized, "Oversized compressed profile accepted.");
        }
        // ThemeTop and ThemeBottom are expected to be replaced by fixed values, one because it is
        // malformed and one because the message names it an unreadable background, while valid
        // Accent and CrosshairColor values are kept.
        var custom = new HudProfile { ThemeTop = "#000000", ThemeBottom = "invalid", Accent = "#12AB34", CrosshairColor = "#FF55AA" };
        ThemeColors.Normalize(custom);
        Require(custom.ThemeTop == "#7EC8F8" && custom.ThemeBottom == "#91BECD" && custom.Accent == "#12AB34" && custom.CrosshairColor == "#FF55AA", "Theme validation damaged custom colors or accepted unreadable backgrounds.");
        // Only the six-digit "#" form is accepted; short hex and color names fail.
        Require(!ThemeColors.Valid("#fff") && !ThemeColors.Valid("red") && ThemeColors.Valid("#aabbcc"), "Custom RGB validation failed.");

        // Binding to port 0 lets the OS pick a free loopback port, which is read back below; the
        // five-second token limits both the listener and the query.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        int port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        // The listener checks the request shape, builds a 35-byte reply by copying request bytes 1
        // to 8 into position 1 and bytes 9 to 24 into position 17, and confirms ValidPong accepts
        // it and rejects it once byte 1 is flipped.
        var serverReply = Task.Run(async () =>
        {
            var input = await server.ReceiveAsync(cancel.Token);
            Require(input.Buffer.Length == 33 && input.Buffer[0] == 0x01, "Incorrect ping packet.");
            byte[] pong = new byte[35]; pong[0] = 0x1C; input.Buffer.AsSpan(1, 8).CopyTo(pong.AsSpan(1)); input.Buffer.AsSpan(9, 16).CopyTo(pong.AsSpan(17));
            Require(BedrockQuery.ValidPong(pong, input.Buffer), "Valid response rejected.");
            pong[1] ^= 1; Require(!BedrockQuery.ValidPong(pong, input.Buffer), "Stale response accepted.");
            // The flipped reply is sent first and the restored one second, so Measure must skip
            // the mismatched packet and time only the matching one.
            await server.SendAsync(pong, input.RemoteEndPoint, cancel.Token);
            pong[1] ^= 1; await server.SendAsync(pong, input.RemoteEndPoint, cancel.Token);
        });
        Require(BedrockQuery.Measure("127.0.0.1", port, cancel.Token).GetAwaiter().GetResult() > 0, "Missing real query timing.");
        // Awaiting the listener surfaces any Require failure thrown inside it, which would
        // otherwise be lost in the task.
        serverReply.GetAwaiter().GetResult();

        // A GUID-named folder under the temp path keeps runs from colliding; the finally block
        // removes it recursively.
        string root = Path.Combine(Path.GetTempPath(), "coastal-feature-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string packs = Path.Combine(root, "packs"); Directory.CreateDirectory(packs);
            string packId = Guid.NewGuid().ToString();
            string archive = Path.Combine(root, "test.mcpack");
            CreatePack(archive, false, ref packId);
            // Import is expected to unpack the archive into a folder under packs named by the
            // manifest, and importing the same archive again must throw IOException.
            var imported = ResourcePacks.Import(archive, packs);
            Require(imported.Id == packId && File.Exists(Path.Combine(imported.Folder, "manifest.json")), "Resource pack import failed.");
            bool duplicateRejected = false;
            try { ResourcePacks.Import(archive, packs); } catch (IOException) { duplicateRejected = true; }
            Require(duplicateRejected, "Duplicate resource pack accepted.");
            string unsafeArchive = Path.Combine(root, "unsafe.mcpack");
            // This archive adds an entry whose path climbs out of the target folder; import must
            // throw InvalidDataException and nothing may be written beside the packs folder.
            CreatePack(unsafeArchive, true, ref packId);
            bool unsafeRejected = false;
            try { ResourcePacks.Import(unsafeArchive, packs); } catch (InvalidDataException) { unsafeRejected = true; }
            Require(unsafeRejected && !File.Exists(Path.Combine(packs, "escape.txt")), "Unsafe archive path accepted.");
            var original = new JsonArray { new JsonObject { ["pack_id"] = "other", ["unknown"] = 17 } };
            // Activation must append the imported pack while keeping the unrelated entry's unknown
            // field, and must not modify the source array.
            var activated = ResourcePacks.Rewrite(original, new Dictionary<string, bool> { [packId] = true }, new[] { imported });
            Require(activated.Count == 2 && activated[0]!["unknown"]!.GetValue<int>() == 17 && original.Count == 1, "Resource pack activation damaged unrelated data.");
            // Deactivating the same pack must give back JSON deeply equal to the original.
            Require(JsonNode.DeepEquals(ResourcePacks.Rewrite(activated, new Dictionary<string, bool> { [packId] = false }, new[] { imported }), original), "Resource pack deactivation failed.");
            string second = Guid.NewGuid().ToString();
            var priority = new[] { new JsonObject { ["pack_id"] = packId, ["metadata"] = 7 }, new JsonObject { ["pack_id"] = "unmanaged", ["metadata"] = 9 }, new JsonObject { ["pack_id"] = second } };
            var priorityList = new JsonArray(priority);
            // Managed entries sit at positions 0 and 2 with the unmanaged one at 1, so ordering
            // [second, packId] swaps the managed entries: second moves to 0, packId keeps its
            // metadata 7 at 2, and index 1 is untouched.
            var reordered = ResourcePacks.Reorder(priorityList, [second, packId]);
            Require(reordered[0]!["pack_id"]!.GetValue<string>() == second && reordered[2]!["metadata"]!.GetValue<int>() == 7 && JsonNode.DeepEquals(reordered[1], priorityList[1]), "Pack priority damaged metadata or unmanaged positions.");
            Require(priorityList[0]!["pack_id"]!.GetValue<string>() == packId, "Priority rewrite mutated its source.");
            // The same order given as braced and undashed GUID strings must produce an identical
            // result, so ids are compared as GUIDs rather than as text.
            Require(JsonNode.DeepEquals(reordered, ResourcePacks.Reorder(priorityList, [Guid.Parse(second).ToString("B"), Guid.Parse(packId).ToString("N")])), "Equivalent GUID formats change pack priority.");
            bool duplicatedOrder = false;
            try { ResourcePacks.Reorder(priorityList, [packId, packId]); } catch (InvalidDataException) { duplicatedOrder = true; }
            Require(duplicatedOrder, "Duplicate pack priority accepted.");
            // Preset fills in video values, and Normalize must then drop unknown keys as well as
            // values such as "NaN".
            var performance = new HudProfile(); PerformanceSettings.Preset(performance);
            Require(performance.Video["gfx_viewdistance"] == "128" && performance.Video["gfx_max_framerate"] == "0", "Performance preset missing settings.");
            performance.Video["unknown_setting"] = "1"; performance.Video["gfx_particleviewdistance"] = "NaN";
            PerformanceSettings.Normalize(performance);
            Require(!performance.Video.ContainsKey("unknown_setting") && !performance.Video.ContainsKey("gfx_particleviewdistance"), "Unsafe imported video settings accepted.");
            // The journal records each original value the rewrite replaces, so a later rewrite
            // with no managed settings can put them back.
            var journal = new Dictionary<string, PerformanceSettings.ManagedValue>();
            string vanilla = "gfx_vsync:1\r\ngfx_viewdistance:720\r\nunrelated:value\r\n";
            string applied = PerformanceSettings.Rewrite(vanilla, performance.Video, journal);
            Require(applied.Contains("gfx_vsync:0") && applied.Contains("gfx_viewdistance:128") && applied.Contains("unrelated:value"), "Performance settings rewrite failed.");
            // Restoring with an empty settings set must reproduce the vanilla text byte for byte,
            // including the CRLF endings, and empty the journal.
            Require(PerformanceSettings.Rewrite(applied, new(), journal) == vanilla && journal.Count == 0, "Minecraft settings were not restored exactly.");
            // The user changes the view distance to 256 after it was applied, so restore must keep
            // 256 instead of writing back 720.
            applied = PerformanceSettings.Rewrite(vanilla, performance.Video, journal).Replace("gfx_viewdistance:128", "gfx_viewdistance:256");
            Require(PerformanceSettings.Rewrite(applied, new(), journal).Contains("gfx_viewdistance:256"), "Restore overwrote a newer user setting.");
            Require(JsonSerializer.Deserialize<HudProfile>(JsonSerializer.Serialize(performance))!.Video["gfx_viewdistance"] == "128", "Profile export lost performance settings.");
            string serverPath = Path.Combine(root, "servers.json");
            // Loading from a path where no file exists yet must return a list holding a single
            // default server.
            var savedServers = ServerStore.Load(serverPath);
            Require(savedServers.Single().Host == "play.bluehaven.example", "Default AlnoLio server missing.");
            savedServers.Add(new SavedServer { Name = "Local test", Host = "127.0.0.1", Port = 19132, Favorite = true, LastConnectionRequest = DateTimeOffset.UtcNow });
            ServerStore.Save(serverPath, savedServers);
            var loadedServers = ServerStore.Load(serverPath);
            Require(loadedServers.Count == 2 && loadedServers[1].Favorite && loadedServers[1].LastConnectionRequest is not null, "Server persistence lost metadata.");
            Require(loadedServers[1].ConnectionUri == "minecraft://connect?serverUrl=127.0.0.1&serverPort=19132", "Incorrect server connection URI.");
            Require(!new SavedServer { Host = "example.org&other=1" }.Valid && !new SavedServer { Port = 0 }.Valid, "Invalid server destination accepted.");
            loadedServers.RemoveAt(1); ServerStore.Save(serverPath, loadedServers);
            Require(ServerStore.Load(serverPath).Count == 1, "Server deletion was not persisted.");
            // Each save keeps a backup, so a corrupt or missing primary must load the two-entry
            // list that was saved before the deletion.
            File.WriteAllText(serverPath, "{broken"); Require(ServerStore.Load(serverPath).Count == 2, "Server backup recovery failed.");
            File.Delete(serverPath); Require(ServerStore.Load(serverPath).Count == 2, "Missing primary server file did not recover backup.");
            bool duplicateServer = false;
            // Saving the same server twice must throw IOException.
            try { ServerStore.Save(serverPath, [loadedServers[0], loadedServers[0]]); } catch (IOException) { duplicateServer = true; }
            Require(duplicateServer, "Duplicate server identities were saved.");

            string profilePath = Path.Combine(root, "profiles.json");
            var backup = new GameplaySettings { Active = "Survival" };
            // The .bak file is read only when the primary fails to parse; a healthy primary must
            // win even though a backup exists.
            File.WriteAllText(profilePath + ".bak", JsonSerializer.Serialize(backup));
            File.WriteAllText(profilePath, "{damaged");
            Require(GameplaySettings.ReadSettings(profilePath).Active == "Survival", "Damaged primary settings did not recover backup.");
            backup.Active = "Recording"; File.WriteAllText(profilePath, JsonSerializer.Serialize(backup));
            Require(GameplaySettings.ReadSettings(profilePath).Active == "Recording", "Backup incorrectly replaced healthy settings.");
            var style = new HudProfile { JavaChat = true, HotbarStyle = "Java", HotbarCustom = true, HotbarRaise = 20, PotionCustom = true, PotionOffset = 40 };
            // The crosshair pack is prepared first, and the appearance pack must keep its cursor
            // override when it writes hud_screen.json.
            CrosshairPack.Prepare(root);
            HudAppearancePack.Prepare(root, style);
            string hudPath = Path.Combine(root, "ui", "hud_screen.json");
            var hudScreen = JsonNode.Parse(File.ReadAllText(hudPath))!;
            Require((string?)hudScreen["cursor_renderer"]?["texture"] == "textures/ui/coastal_crosshair", "Appearance lost crosshair suppression.");
            // With HotbarRaise 20 the hotbar entry is expected to get a vertical offset of -33.
            Require((int?)hudScreen["exp_progress_bar_and_hotbar"]?["offset"]?[1] == -33, "Hotbar offset not applied.");
            Require(hudScreen["root_panel"]!.ToJsonString().Contains("coastal_java_chat"), "Java feed missing.");
            Require(hudScreen["hotbar_grid_frame"]!.ToJsonString().Contains("coastal_java_hotbar"), "Java hotbar style missing.");
            Require(File.Exists(Path.Combine(root, "textures", "ui", "coastal_java_selected.png")), "Java selector missing.");
            Require((bool?)hudScreen["start_cap_image"]?["visible"] == false && (bool?)hudScreen["end_cap_image"]?["visible"] == false, "Inherited hotbar cap images remain visible.");
            var chatScreen = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "ui", "chat_screen.json")))!;
            // The compact chat layout must keep the history key mapping and must not let the old
            // minimum height or the message panel offset overlap the input box.
            Require(chatScreen["text_edit_box@common.text_edit_box"]!["button_mappings"]!.ToJsonString().Contains("button.chat_previous_message"), "Chat history binding lost.");
            Require(((int?)chatScreen["chat_bottom_panel"]?["min_size"]?[1]) == 18, "Old chat minimum height overrides compact input.");
            Require(((int?)chatScreen["messages_scrolling_panel@common.scrolling_panel"]?["offset"]?[1]) < -27, "History overlaps input area.");
            HudAppearancePack.Prepare(root, style);
            // Preparing with a default profile must remove every override it added and delete
            // chat_screen.json entirely.
            HudAppearancePack.Prepare(root, new HudProfile());
            hudScreen = JsonNode.Parse(File.ReadAllText(hudPath))!;
            Require(hudScreen["root_panel"] is null && hudScreen["exp_progress_bar_and_hotbar"] is null && hudScreen["hotbar_grid_frame"] is null && !File.Exists(Path.Combine(root, "ui", "chat_screen.json")), "Disabling did not restore original HUD.");
            // Three enable and disable cycles check that switching style does not leave overrides
            // behind.
            for (int i = 0; i < 3; i++)
            {
                HudAppearancePack.Prepare(root, style);
                HudAppearancePack.Prepare(root, new HudProfile());
                hudScreen = JsonNode.Parse(File.ReadAllText(hudPath))!;
                Require(hudScreen["root_panel"] is null && hudScreen["hotbar_grid_frame"] is null, "Repeated style switch retained Java overrides.");
            }
        }
        finally { Directory.Delete(root, true); }

        // Allowed must accept the store page and the checkout host over https only. It must reject
        // a host that only begins with the allowed name, plain http, embedded user info and a
        // non-default port.
        Require(StoreWindow.Allowed("https://bluehaven.example/store/") && StoreWindow.Allowed("https://checkout.stripe.com/c/pay/example"), "Checkout destination blocked.");
        Require(!StoreWindow.Allowed("https://bluehaven.example.evil.example/") && !StoreWindow.Allowed("http://bluehaven.example/"), "Unexpected checkout destination allowed.");
        Require(!StoreWindow.Allowed("https://user@bluehaven.example/") && !StoreWindow.Allowed("https://bluehaven.example:8443/"), "Unexpected checkout authority accepted.");
        QuickSwapKeys.Check();
        return 0;
    }

    /// <summary>
    /// Turns a failed condition into an InvalidOperationException carrying the message, so the
    /// caller's sequence stops at the first failure.
    /// </summary>
    internal static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }

    /// <summary>
    /// Writes a minimal resources manifest whose header uuid is packId. When unsafePath is set, it
    /// also adds an entry whose relative path points outside the extraction folder.
    /// </summary>
    private static void CreatePack(string file, bool unsafePath, ref string packId)
    {
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            manifest.Write(JsonSerializer.Serialize(new { header = new { uuid = packId, name = "Test pack", version = new[] { 1, 0, 0 } }, modules = new[] { new { type = "resources" } } }));
        if (unsafePath)
        {
            using var unsafeEntry = new StreamWriter(zip.CreateEntry("../escape.txt").Open());
            unsafeEntry.Write("unsafe");
        }
    }
}
