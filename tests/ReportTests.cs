using System.Text.RegularExpressions;
using Xunit;

namespace Coastal.Tests;

[Collection("Minecraft data")]
public sealed class ReportTests
{
    // Redact's patterns have a 100 ms match timeout, and their first match also compiles the
    // matcher, which a loaded machine can stretch past it; one match beforehand keeps the
    // assertions below to the redaction itself.
    static ReportTests()
    {
        try { Diagnostics.Redact("code=1 Bearer x sk_live_1"); } catch (RegexMatchTimeoutException) { }
    }

    [Fact]
    public void RedactHidesTokensAndSecretsOnly()
    {
        // Whole key=value pairs are replaced, while the ordinary page=2 parameter and the
        // surrounding text stay.
        Assert.Equal("GET /cb?[redacted]&[redacted]&page=2 auth: [redacted]; [redacted] [redacted] [redacted], [redacted] ok",
            Diagnostics.Redact("GET /cb?code=abc123&state=xyz&page=2 auth: Bearer eyJhbGci; sk_live_51Habc whsec_ZZ9 coastal_session=s3cr3t, Refresh_Token=r1 ok"));
    }

    [Fact]
    public void GameExitReportsOnlyNonzeroExitsAndKeepsTheNewestTwenty()
    {
        var folder = Directory.CreateTempSubdirectory("coastal-reports-").FullName;
        try
        {
            // A zero exit code writes no report.
            Assert.Null(Diagnostics.GameExit(folder, 0, TimeSpan.FromMinutes(5)));
            Assert.Empty(Directory.GetFiles(folder));
            // Reports 00 to 24 get rising write times, so 00 is the oldest.
            for (var i = 0; i < 25; i++)
            {
                var old = Path.Combine(folder, $"minecraft-old-{i:D2}.txt");
                File.WriteAllText(old, "");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1).AddMinutes(i));
            }
            // Files that don't match the report name pattern are never pruned.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            // -1 prints as its unsigned 32-bit form, and a negative duration is clamped to 0
            // seconds.
            var report = Diagnostics.GameExit(folder, -1, TimeSpan.FromSeconds(-3))!;
            var text = File.ReadAllText(report);
            Assert.Contains("Exit code 0xFFFFFFFF\n", text);
            Assert.Contains("Session seconds 0\n", text);
            var kept = Directory.GetFiles(folder, "minecraft-*.txt");
            Assert.Equal(20, kept.Length);
            Assert.Contains(report, kept);
            // With the new report there are 26, so the six oldest (00 to 05) go and 20 stay.
            Assert.DoesNotContain(Path.Combine(folder, "minecraft-old-05.txt"), kept);
            Assert.Contains(Path.Combine(folder, "minecraft-old-06.txt"), kept);
            Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void SessionLogRotatesPastOneMegabyteAndIsRedacted()
    {
        var log = Path.Combine(Settings.Folder, "session-log.txt");
        File.WriteAllText(log + ".1", "older");
        // One byte over the 1,000,000 limit is enough to start rotation on the next write.
        File.WriteAllText(log, new string('x', 1_000_001));
        const string prefix = "Update check: Bearer abc ";
        Diagnostics.Session(prefix + new string('y', 5000));
        // Rotation shifts each file up one slot: .1 becomes .2 and the live log becomes .1.
        Assert.Equal("older", File.ReadAllText(log + ".2"));
        Assert.Equal(1_000_001, new FileInfo(log + ".1").Length);
        var line = File.ReadAllText(log);
        Assert.Contains(" Update check: [redacted] yyy", line);
        // Messages are cut to 4096 characters.
        Assert.Equal(4096 - prefix.Length, line.Count(c => c == 'y'));
    }
}
