/*
 * Self-test that returns 0 when every check passes, and otherwise throws InvalidOperationException
 * carrying the first failing message. It first tests the in-process evaluator against a fixed
 * snapshot, then the out-of-process worker path through ScriptSandbox.Run.
 */
using System.Text.Json;

#nullable disable
namespace Coastal;

internal static class ScriptChecks {
  internal static int Run() {
    Ok(Evaluate("return 'Height ' + Math.floor(game.Y) + ' · ' + game.Dimension;").Text
       == "Height 64 · Overworld", "Snapshot calculation failed");
    // Each script must come back with an Error, whether from the statement, recursion, memory or
    // string-compilation limits or from a host object that is not exposed.
    foreach (var attack in new[] {
      "while(true){}", "function f(){return f()} return f();", "return 'x'.repeat(10000000);",
      "return eval('1');", "return System.IO.File.ReadAllText('x');",
      "return require('fs');", "return fetch('https://example.com');",
      "return game.GetType();", "return importNamespace('System');"
    }) Ok(Evaluate(attack).Error is not null, "Forbidden or unbounded script succeeded: " + attack);
    Ok(Evaluate("return [typeof process,typeof fetch,typeof require,typeof System].join(',');").Text
       == "undefined,undefined,undefined,undefined", "Host capabilities leaked");
    // 513 characters is one more than the 512-character output limit.
    Ok(Evaluate("return 'x'.repeat(513);").Error is not null, "Output limit missing");
    // A numeric result must be rejected because only strings are accepted.
    Ok(Evaluate("return 4;").Error is not null, "Non-text output accepted");
    var state = new GameTelemetry.Snapshot(true, true, 1, 64, 3, 0, 0) { Dimension = "Overworld" };
    Ok(ScriptSandbox.Run("return 'Height ' + Math.floor(game.Y) + ' · ' + game.Dimension;", state)
      .GetAwaiter().GetResult().Text == "Height 64 · Overworld", "Worker IPC failed");
    Ok(ScriptSandbox.Run("while(true){}", state).GetAwaiter().GetResult().Error is not null, "Worker loop guard failed");
    // Each Run starts a fresh process, so a worker killed for looping must not stop the next run.
    Ok(ScriptSandbox.Run("return 'Recovered';", state).GetAwaiter().GetResult().Text == "Recovered", "Worker recovery failed");
    return 0;
  }
  internal static void Ok(bool ok, string message) {
    if (!ok) throw new InvalidOperationException(message);
  }
  /// <summary>
  /// Uses a hand-written JSON snapshot holding only Y and Dimension.
  /// </summary>
  internal static ScriptSandbox.Result Evaluate(string source) =>
    ScriptSandbox.Evaluate(new ScriptSandbox.Request(source,
      "{\"Y\":64,\"Dimension\":\"Overworld\"}"));
}
