using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class ResourcePackTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own scratch folder.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("coastal-packs-").FullName;

    public ResourcePackTests()
    {
        // Pending pack changes and orders are kept in Settings.Folder, so they are cleared to keep
        // tests apart.
        File.Delete(Path.Combine(Settings.Folder, "pack-changes.json"));
        File.Delete(Path.Combine(Settings.Folder, "pack-order.json"));
    }

    public void Dispose() => Directory.Delete(work, true);

    static string Manifest(string id, string type = "resources") =>
        JsonSerializer.Serialize(new { header = new { uuid = id, name = "Pack", version = new[] { 1, 2, 0 } }, modules = new[] { new { type } } });

    /// <summary>
    /// The resource_packs folder of the data root the installer resolves, which is where
    /// Installed() looks.
    /// </summary>
    static string GameRoot => Path.Combine(HomeInstaller.ResolveDataRoot(HomeInstaller.Locations().Storage), "resource_packs");

    static void Folder(string name, string manifest)
    {
        Directory.CreateDirectory(Path.Combine(GameRoot, name));
        File.WriteAllText(Path.Combine(GameRoot, name, "manifest.json"), manifest);
    }

    string Archive(string id, params string[] extra)
    {
        // Random file names let one test build several archives that share a pack id.
        var file = Path.Combine(work, Guid.NewGuid().ToString("N") + ".mcpack");
        using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
        using (var manifest = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            manifest.Write(Manifest(id));
        foreach (var name in extra)
            using (var entry = new StreamWriter(zip.CreateEntry(name).Open())) entry.Write("x");
        return file;
    }

    [Fact]
    public void ImportedPacksAreEnabledAndOrderedInTheGameList()
    {
        var root = GameRoot;
        string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
        // A behaviour pack beside them is skipped, and the game's braced form of b is replaced.
        Folder("behaviour", Manifest(Guid.NewGuid().ToString(), "data"));
        // The doubled dollar sign makes {{ the interpolation, so the extra brace writes b in
        // braces and upper case. The unknown field has to survive rewrites.
        File.WriteAllText(MinecraftData.PackList, $$"""[{"pack_id":"other","unknown":17},{"pack_id":"{{{b.ToUpperInvariant()}}}"}]""");
        var imported = ResourcePacks.Import(Archive(a), root);
        ResourcePacks.Import(Archive(b), root);
        Assert.True(File.Exists(Path.Combine(imported.Folder, "manifest.json")));
        Assert.Contains(ResourcePacks.Installed(), p => p.Id == b);

        ResourcePacks.Set(a, true);
        // Pack ids are matched without regard to case.
        ResourcePacks.Set(b.ToUpperInvariant(), true);
        ResourcePacks.SetOrder([b, a]);
        ResourcePacks.Apply();
        // Entries already in the list stay first, and the braced b becomes the plain id in the
        // chosen order.
        Assert.Equal(new[] { "other", b, a }, MinecraftData.ListedIds());
        var list = JsonNode.Parse(File.ReadAllText(MinecraftData.PackList))!;
        // The version is copied from the pack's manifest.
        Assert.Equal("[1,2,0]", list[2]!["version"]!.ToJsonString());
        // A successful apply clears the pending changes and the order.
        Assert.Empty(ResourcePacks.Changes());
        Assert.Empty(ResourcePacks.Order());

        ResourcePacks.Set(a, false);
        ResourcePacks.Apply();
        Assert.Equal(new[] { "other", b }, MinecraftData.ListedIds());
        // Fields Coastal doesn't know on entries it leaves in place are kept.
        Assert.Equal(17, (int)JsonNode.Parse(File.ReadAllText(MinecraftData.PackList))![0]!["unknown"]!);
    }

    [Fact]
    public void UnsafeOrDuplicateArchivesAreRefused()
    {
        // A private root keeps these imports out of the game's pack folder.
        var root = Path.Combine(work, "resource_packs");
        var id = Guid.NewGuid().ToString();
        ResourcePacks.Import(Archive(id), root);
        Assert.Throws<IOException>(() => ResourcePacks.Import(Archive(id), root));
        // Coastal's own home pack id cannot be imported.
        Assert.Throws<IOException>(() => ResourcePacks.Import(Archive(HomeInstaller.PackId), root));
        // Refused entries: a path that leaves the pack folder, a segment ending in a dot, and two
        // names that differ only in case.
        foreach (var entries in new[] { new[] { "../escape.txt" }, new[] { "textures/dot./a.png" }, new[] { "Textures/a.png", "textures/A.png" } })
            Assert.Throws<InvalidDataException>(() => ResourcePacks.Import(Archive(Guid.NewGuid().ToString(), entries), root));
        Assert.False(File.Exists(Path.Combine(work, "escape.txt")));
        // Only the first import stays, and refused archives leave no folder behind.
        Assert.Equal(new[] { Path.Combine(root, "CoastalImported-" + id) }, Directory.GetDirectories(root));
    }

    [Fact]
    public void AFailedApplyLeavesTheGameListAndPendingChanges()
    {
        var missing = Guid.NewGuid().ToString();
        ResourcePacks.Set(missing, true);
        // An enabled pack that isn't installed fails with IOException, and a non-string pack_id
        // fails with InvalidDataException. Either way the list file is left unchanged and the
        // change stays pending.
        foreach (var (list, error) in new[] { ("""[{"pack_id":"other"}]""", typeof(IOException)),
            ("""[{"pack_id":"other"},{"pack_id":5}]""", typeof(InvalidDataException)) })
        {
            File.WriteAllText(MinecraftData.PackList, list);
            Assert.Throws(error, ResourcePacks.Apply);
            Assert.Equal(list, File.ReadAllText(MinecraftData.PackList));
            Assert.True(ResourcePacks.Changes()[missing]);
        }
        var twice = Guid.NewGuid().ToString();
        Folder("first", Manifest(twice));
        Folder("second", Manifest(twice));
        File.WriteAllText(MinecraftData.PackList, "[]");
        ResourcePacks.Set(missing, false);
        ResourcePacks.Set(twice, true);
        // Two installed folders with the same id make the pack ambiguous, so apply refuses.
        Assert.Throws<IOException>(ResourcePacks.Apply);
        // Only pack ids in GUID form are accepted.
        Assert.Throws<InvalidDataException>(() => ResourcePacks.Set("not-a-pack", true));
        Assert.Throws<InvalidDataException>(() => ResourcePacks.SetOrder([missing, missing.ToUpperInvariant()]));
        Assert.Throws<InvalidDataException>(() => ResourcePacks.SetOrder([HomeInstaller.PackId]));
        // Refused orders leave no order stored.
        Assert.Empty(ResourcePacks.Order());
    }
}
