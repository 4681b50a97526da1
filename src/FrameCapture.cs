using System.Diagnostics;

namespace Coastal;

sealed partial class FrameMonitor
{
    /// <summary>
    /// Starts PresentMon (PresentMon.exe beside the executable) for targetPid in its own named
    /// session, with PresentMon 1.x CSV columns on standard output; each line goes to ReadLine.
    /// A missing or failing tool leaves capture null and says so in the status text; Recover tries
    /// again later. Called under lifecycle.
    /// </summary>
    void StartCapture()
    {
        string tool = Path.Combine(AppContext.BaseDirectory, "PresentMon.exe");
        string name = sessionName = $"CoastalFrames_{targetPid}_{++attempt}";
        lock (gate) { durationColumn = -1; loggedFirst = false; }
        startedAt = Environment.TickCount64;
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(tool,
                $"--process_id {targetPid} --output_stdout --v1_metrics --session_name {name} --stop_existing_session --terminate_on_proc_exit --no_console_stats")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }
        };
        process.OutputDataReceived += OutputReceived;
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log(name + ": " + e.Data); };
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            capture = process;
            status = "Waiting for game frames…";
            Log("Started " + name + " for PID " + targetPid);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            process.Dispose();
            status = "Frame capture unavailable";
            Log("Could not start frame capture: " + ex.Message);
        }
    }
}
