using Xunit;

namespace Coastal.Tests;

public class CosmeticPackTests
{
    [Fact]
    public async Task CapesTheAccountMayNotUseStayOutOfTheSessionPack()
    {
        var pack = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(pack, "manifest.json"), "{}");
        // A cape written by an earlier session whose access has since gone.
        var earlier = Path.Combine(pack, "coastal_cosmetics", "art-nebulus");
        Directory.CreateDirectory(earlier);
        File.WriteAllBytes(Path.Combine(earlier, "0.png"), [1]);

        // As GameSession.Start prepares the pack: refresh the account, then add its capes.
        await ClientCosmetics.Refresh();
        CosmeticPack.Prepare(pack);
        Assert.Equal(Path.Combine(pack, "manifest.json"), Assert.Single(Directory.EnumerateFiles(pack, "*", SearchOption.AllDirectories)));
        Directory.Delete(pack, true);
    }
}
