using System.Windows;

namespace Coastal;

/// <summary>
/// With no argument the launcher opens. The helper processes and the self-checks are chosen by a
/// flag; the exit code is the chosen method's result.
/// </summary>
internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        string Argument() => args.Length > 1 ? args[1] : throw new ArgumentException($"{args[0]} needs a value.");
        if (args.Length == 0) return Launch();
        switch (args[0])
        {
            case "--gameplay": return Gameplay.Run(int.Parse(Argument()));
            case "--watch-session": return GameSession.Watch(Argument());
            case "--camera-session": return CameraRuntime.Run(int.Parse(Argument()));
            case "--script-worker": return ScriptSandbox.Worker();
            // No file holds the native connection helper's work, so it ends at once.
            case "--native-session": return 0;
            case "--expansion-checks": return ExpansionChecks.Run();
            case "--installer-tests": return InstallerTests.Run();
            case "--script-checks": return ScriptChecks.Run();
            case "--cape-test": return CapeCatalog.Test(Argument());
            case "--cape-animation-checks": return CapeAnimationChecks.Run(Argument());
            case "--gameplay-preview": return Gameplay.Preview(Argument());
            case "--test-menu": return Gameplay.TestMenuInteractions();
            case "--test-crosshair": return Gameplay.TestLiveCrosshair();
            case "--network-preview": NetworkPreview.Render(Argument()); return 0;
            case "--launcher-previews": Launcher.RenderPreviews(Argument()); return 0;
            case "--validate-frames": return FrameMonitor.ValidateLive(int.Parse(Argument()));
            case "--validate-capture": return FrameMonitor.ValidateCapture(Argument());
            default: Console.Error.WriteLine("Unknown option " + args[0]); return 2;
        }
    }

    static int Launch()
    {
        var application = new Application();
        // Unexpected launcher failures create local crash reports.
        application.DispatcherUnhandledException += (_, e) => Diagnostics.Capture(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception error) Diagnostics.Capture(error); };
        return application.Run(new Launcher());
    }
}
