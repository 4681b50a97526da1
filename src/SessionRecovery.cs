/*
 * Starts a hidden helper executable for a game process and watches it until the game exits. The
 * wait loop restarts the helper when it dies, if RecoveryBudget allows it. When the game exits,
 * its exit code and runtime are recorded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Coastal;

internal static class SessionRecovery {
    internal static Process StartHud(int pid) => Process.Start(new ProcessStartInfo(
        Path.Combine(AppContext.BaseDirectory, "CoastalClient.exe"),
        $"--gameplay {pid}") { UseShellExecute = false, CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden })!;

    internal static void WaitForGame(int pid, Process? hud) {
        RecoveryBudget restarts = new();
        try {
            using Process game = Process.GetProcessById(pid);
            Stopwatch runtime = Stopwatch.StartNew();
            // The 500 ms timeout lets the loop check the helper between waits. WaitForExit returns
            // true once the game has exited.
            while (!game.WaitForExit(500)) {
                if (hud != null && hud.HasExited) {
                    int code = hud.ExitCode;
                    // The handle is cleared before restarting, so a failed start leaves hud null
                    // and the loop stops checking it.
                    hud.Dispose();
                    hud = null;
                    if (restarts.Retry(code, !game.HasExited)) {
                        Diagnostics.Session(
                            $"Gameplay helper exited with code {code}; restarting within the two-attempt session limit.");
                        try {
                            hud = StartHud(pid);
                        } catch (Exception ex) when (ex is IOException or Win32Exception) {
                            Diagnostics.Session($"Could not restart gameplay helper: {ex.Message}");
                        }
                    }
                }
            }
            try {
                Diagnostics.GameExit(Path.Combine(Settings.Folder, "CrashReports"),
                    game.ExitCode, runtime.Elapsed);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                Diagnostics.Session($"Could not save game exit report: {ex.Message}");
            }
        } catch (ArgumentException) {
        } finally {
            // Only releases the current helper handle and does not stop that process.
            hud?.Dispose();
        }
    }
}
