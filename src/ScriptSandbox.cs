/*
 * Runs a user's JavaScript, which must return a short string, against a game snapshot. Evaluate
 * runs Jint in-process with statement, memory, recursion and time limits. Worker is the
 * child-process entry point: it reads a JSON Request from stdin and writes a Result to stdout. Run
 * starts the current executable with --script-worker, places it in a ScriptProcessLimit job, sends
 * the request and waits up to two seconds. Failures are turned into a Result with Error set rather
 * than thrown.
 */
using Jint;
using Jint.Native;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

#nullable disable
namespace Coastal;

internal static class ScriptSandbox {
  internal const int SourceLimit = 16 * 1024;
  internal const string Example = "return 'Height ' + Math.floor(game.Y) + ' · ' + game.Dimension;";
  internal sealed record Request(string Source, string Snapshot);
  internal sealed record Result(string Text, string Error = null);

  internal static Result Evaluate(Request request) {
    try {
      // Size checks happen before any engine is created.
      if (request.Source.Length > SourceLimit || request.Snapshot.Length > 64 * 1024)
        throw new InvalidDataException("Script or input is too large.");
      // DisableStringCompilation blocks eval and the Function constructor. The other options cap
      // the script at 10,000 statements, about 8 MB of memory, recursion depth 32 and 50 ms.
      using var engine = new Jint.Engine(options => options.MaxStatements(10000)
        .LimitMemory(8_000_000).LimitRecursion(32)
        .TimeoutInterval(TimeSpan.FromMilliseconds(50)).DisableStringCompilation());
      // The snapshot is already JSON text; serializing it again turns it into a JavaScript string
      // literal, so it enters the script only as data for JSON.parse.
      var input = JsonSerializer.Serialize(request.Snapshot);
      // Wrapping the source as a strict-mode function body lets the script use return and receive
      // the snapshot as game.
      var result = engine.Evaluate("(function(game){ 'use strict';\n" + request.Source
        + "\n})(JSON.parse(" + input + "))");
      if (!result.IsString()) throw new InvalidDataException("Return a text string from your script.");
      var text = result.AsString();
      // Seven newlines allow at most eight lines.
      if (text.Length > 512 || text.Count(c => c == '\n') > 7)
        throw new InvalidDataException("Output must fit in 512 characters and eight lines.");
      if (text.Any(c => char.IsControl(c) && c != '\n' && c != '\t'))
        throw new InvalidDataException("Output contains unsupported characters.");
      return new Result(text);
    } catch (Exception error) {
      // Only the evaluator's own InvalidDataException messages reach the user; any other failure
      // is reduced to its exception type name.
      return new Result("", error is InvalidDataException ? error.Message : "Script stopped: " + error.GetType().Name);
    }
  }

  internal static int Worker() {
    // The buffer is one character longer than the limit, so filling it proves the input is
    // oversized without reading the rest of stdin.
    var buffer = new char[100 * 1024 + 1]; var count = 0;
    int read;
    while (count < buffer.Length
           && (read = Console.In.Read(buffer, count, buffer.Length - count)) > 0) count += read;
    Result result;
    try {
      result = count > 100 * 1024 ? new Result("", "Input is too large.")
        : Evaluate(JsonSerializer.Deserialize<Request>(new string(buffer, 0, count))
                   ?? throw new InvalidDataException());
    } catch {
      result = new Result("", "Invalid script request.");
    }
    Console.Out.Write(JsonSerializer.Serialize(result));
    return 0;
  }

  internal static async Task<Result> Run(string source, GameTelemetry.Snapshot state) {
    var startup = new ProcessStartInfo(Environment.ProcessPath!) {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true
    };
    // Under the dotnet host, the assembly path must come first so the host knows what to run.
    if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath!), "dotnet",
          StringComparison.OrdinalIgnoreCase)) startup.ArgumentList.Add(typeof(ScriptSandbox).Assembly.Location);
    startup.ArgumentList.Add("--script-worker");
    using var worker = new Process { StartInfo = startup };
    try {
      worker.Start();
      // The job is disposed when this scope ends, which ends the worker through kill-on-close.
      using var _ = ScriptProcessLimit.Attach(worker);
      await worker.StandardInput.WriteAsync(JsonSerializer.Serialize(
        new Request(source, JsonSerializer.Serialize(state))));
      // Closing stdin ends Worker's read loop.
      worker.StandardInput.Close();
      // Both reads start before waiting so that a full output or error pipe cannot block the
      // worker.
      var output = worker.StandardOutput.ReadToEndAsync();
      var errors = worker.StandardError.ReadToEndAsync();
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
      await worker.WaitForExitAsync(timeout.Token);
      var json = await output; await errors;
      // A nonzero exit code, for example after the memory limit stops the worker, or more than
      // 4096 characters of output, yields the generic message.
      return worker.ExitCode != 0 || json.Length > 4096
        ? new Result("", "Script process stopped.")
        : JsonSerializer.Deserialize<Result>(json) ?? new Result("", "Script returned no result.");
    } catch (OperationCanceledException) {
      return new Result("", "Script exceeded its time limit.");
    } catch (Exception error) when (error is IOException or Win32Exception
                                   or InvalidOperationException or JsonException) {
      return new Result("", "Script could not run.");
    } finally {
      // Ensures the worker never outlives the call. InvalidOperationException is raised when there
      // is no process to check or kill.
      try { if (!worker.HasExited) worker.Kill(entireProcessTree: true); }
      catch (InvalidOperationException) { }
    }
  }
}
