using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace Coastal.Tests;

public sealed class ProfileTests
{
    [Fact]
    public void LayoutCodeCarriesTheLayoutButNotLocalFonts()
    {
        var profile = new HudProfile();
        profile.Items["Memory"].X = .42;
        profile.Items["Memory"].ImportedFont = "private.ttf";
        // Surrounding spaces and a trailing newline, as a pasted code often has, must still
        // decode.
        var shared = ProfileSharing.Decode("  " + ProfileSharing.Encode(profile) + "\n");
        Assert.Equal(.42, shared.Items["Memory"].X);
        Assert.Null(shared.Items["Memory"].ImportedFont);
        // Encode leaves the source profile alone; only the shared copy loses the font.
        Assert.Equal("private.ttf", profile.Items["Memory"].ImportedFont);
    }

    [Fact]
    public void LayoutCodesOutsideTheFormatOrSizeLimitAreRefused()
    {
        static string Code(byte[] json)
        {
            using var buffer = new MemoryStream();
            // leaveOpen keeps the buffer usable, and closing the gzip stream first writes its
            // trailer before ToArray reads the buffer.
            using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest, true)) gzip.Write(json);
            return "COASTAL1:" + Convert.ToBase64String(buffer.ToArray());
        }
        // Refused in turn: an unknown format prefix on a valid payload (the 9 characters of
        // "COASTAL1:" are cut off), oversized code text, a body over 1,000,000 bytes once
        // unpacked, and JSON null.
        foreach (var code in new[] { "COASTAL2:" + Code("{}"u8.ToArray())[9..], "COASTAL1:" + new string('A', 1_000_000),
            Code(new byte[1_000_001]), Code("null"u8.ToArray()) })
            Assert.Throws<InvalidDataException>(() => ProfileSharing.Decode(code));
        // Encode also refuses a profile whose code would go past the size limit.
        Assert.Throws<InvalidDataException>(() => ProfileSharing.Encode(new HudProfile { HudScript = new string('x', 1_000_000) }));
    }

    [Fact]
    public void WholeBackupRestoresEveryProfileAndRefusesBadBackups()
    {
        var settings = new GameplaySettings { Active = "Survival", DiscordPresence = true };
        settings.Profiles["Survival"].Items["Memory"].X = .37;
        settings.Profiles["PvP"].Items["CPS"].ImportedFont = "mine.ttf";
        var json = ProfileSharing.ExportAll(settings);
        var restored = ProfileSharing.ImportAll(json, ModulePreferences.Normalize);
        Assert.Equal(("Survival", true, .37), (restored.Active, restored.DiscordPresence, restored.Profiles["Survival"].Items["Memory"].X));
        Assert.Null(restored.Profiles["PvP"].Items["CPS"].ImportedFont);
        Assert.Equal("mine.ttf", settings.Profiles["PvP"].Items["CPS"].ImportedFont);
        Assert.Contains("Zoom", restored.Profiles["Recording"].ModulePreferences.Keys);

        // Each edit starts from a fresh parse, so every bad backup differs from the good one in
        // one way only.
        string Edit(Action<JsonNode> change)
        {
            var backup = JsonNode.Parse(json)!;
            change(backup);
            return backup.ToJsonString();
        }
        static JsonNode Profiles(JsonNode backup) => backup["Settings"]!["Profiles"]!;
        // Each of these must be refused: another version or format, no profiles, an active name
        // with no profile, a 41-character or blank name, a null profile, a QuickSwapKey of 49, and
        // text padded past the size limit.
        foreach (var bad in new[] { Edit(b => b["Version"] = 2), Edit(b => b["Format"] = "Other"),
            Edit(b => b["Settings"]!["Profiles"] = new JsonObject()), Edit(b => b["Settings"]!["Active"] = "Missing"),
            Edit(b => Profiles(b)[new string('n', 41)] = Profiles(b)["PvP"]!.DeepClone()),
            Edit(b => Profiles(b)[" "] = Profiles(b)["PvP"]!.DeepClone()), Edit(b => Profiles(b)["PvP"] = null),
            Edit(b => Profiles(b)["Survival"]!["QuickSwapKey"] = 49), json + new string(' ', 1_000_000) })
            Assert.Throws<InvalidDataException>(() => ProfileSharing.ImportAll(bad, ModulePreferences.Normalize));
        // A null HUD entry has no shortcut to clash with.
        Assert.Null(ProfileSharing.ImportAll(Edit(b => Profiles(b)["PvP"]!["Items"]!["CPS"] = null), ModulePreferences.Normalize).Profiles["PvP"].Items["CPS"]);
    }

    [Fact]
    public void RenameAndDeleteRollBackWhenSavingFails()
    {
        var settings = new GameplaySettings();
        static void Fail() => throw new IOException("disk full");
        // The save callback throws, so the rename has to be undone: same active name, same
        // profiles, same order.
        Assert.Throws<IOException>(() => ProfileManagement.Rename(settings, "  Mine ", Fail));
        Assert.Equal("PvP", settings.Active);
        Assert.Equal(new[] { "PvP", "Survival", "Recording" }, settings.Profiles.Keys);
        // The new name is trimmed before it is stored.
        ProfileManagement.Rename(settings, "  Mine ", () => { });
        Assert.Equal("Mine", settings.Active);
        Assert.False(settings.Profiles.ContainsKey("PvP"));
        // Refused: a blank name, 41 characters, a control character, and a name another profile
        // already has.
        foreach (var name in new[] { " ", new string('n', 41), "a\tb", "Survival" })
            Assert.Throws<InvalidDataException>(() => ProfileManagement.Rename(settings, name, () => { }));
        // Keeping the current name changes and saves nothing.
        ProfileManagement.Rename(settings, "Mine", Fail);

        Assert.Throws<IOException>(() => ProfileManagement.Delete(settings, Fail));
        // A failed save undoes the delete as well.
        Assert.Equal(("Mine", 3), (settings.Active, settings.Profiles.Count));
        ProfileManagement.Delete(settings, () => { });
        ProfileManagement.Delete(settings, () => { });
        // The last remaining profile cannot be deleted, and it is left as the active one.
        Assert.Throws<InvalidDataException>(() => ProfileManagement.Delete(settings, () => { }));
        Assert.Equal(settings.Active, Assert.Single(settings.Profiles.Keys));
    }
}
