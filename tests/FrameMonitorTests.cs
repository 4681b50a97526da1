using System.Globalization;
using Xunit;

namespace Coastal.Tests;

// The monitor logs its first frame to Settings.Folder.
[Collection("Minecraft data")]
public class FrameMonitorTests
{
    [Fact]
    public void CaptureReadoutUsesOnlyValidFrameTimes()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "capture.csv"), result = Path.Combine(AppContext.BaseDirectory, "frame-capture-check.txt");
        // A row before the header, a short row, a zero and a 1 s frame time are all ignored.
        File.WriteAllLines(csv, ["Minecraft.Windows.exe,1,5", "Application,ProcessID,msBetweenPresents", "Minecraft.Windows.exe,1",
            "Minecraft.Windows.exe,1,0", "Minecraft.Windows.exe,1,1000", "Minecraft.Windows.exe,1,16.6", "Minecraft.Windows.exe,1,16.8"]);
        Assert.Equal(0, FrameMonitor.ValidateCapture(csv));
        Assert.Equal("60 FPS  ·  16.7 ms", File.ReadAllText(result));
        File.WriteAllLines(csv, ["Application,ProcessID,msBetweenPresents", "Minecraft.Windows.exe,1,0", "Minecraft.Windows.exe,1,16.6"]);
        Assert.Equal(1, FrameMonitor.ValidateCapture(csv));
        Assert.Equal("Waiting for game frames…", File.ReadAllText(result));
        Directory.Delete(Path.GetDirectoryName(csv)!, true);
    }
}
