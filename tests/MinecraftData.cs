using System.Text.Json.Nodes;
using Xunit;

namespace Coastal.Tests;

/// <summary>
/// Tests that write Settings.Folder or Minecraft's data folder share these process-wide paths, so
/// they run one at a time in this collection. Its fixture first makes sure both folders lie under
/// the temporary XDG folders of the test command, then creates them.
/// </summary>
[CollectionDefinition("Minecraft data")]
public sealed class MinecraftData : ICollectionFixture<MinecraftData.Folders>
{
    /// <summary>Minecraft's unpackaged data folder under XDG_DATA_HOME.</summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Packages", "Microsoft.MinecraftUWP_8wekyb3d8bbwe", "LocalState", "games", "com.mojang");

    internal static string PackList => Path.Combine(Root, "minecraftpe", "global_resource_packs.json");

    internal static string[] ListedIds() =>
        [.. JsonNode.Parse(File.ReadAllText(PackList))!.AsArray().Select(e => (string)e!["pack_id"]!)];

    public sealed class Folders
    {
        public Folders()
        {
            if (new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" }.Any(name => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))))
                throw new InvalidOperationException("Run the tests with XDG_DATA_HOME and XDG_CONFIG_HOME pointed at fresh temporary folders.");
            Directory.CreateDirectory(Path.Combine(Root, "minecraftpe"));
            Directory.CreateDirectory(Settings.Folder);
        }
    }
}
