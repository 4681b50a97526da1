using System.Text.Json;
using Xunit;

namespace Coastal.Tests;

public sealed class ScriptTests
{
    static readonly string Snapshot = JsonSerializer.Serialize(
        new GameTelemetry.Snapshot(true, true, 1, 64.7, 3) { Dimension = "Overworld" });

    static ScriptSandbox.Result Evaluate(string source, string? snapshot = null) =>
        ScriptSandbox.Evaluate(new(source, snapshot ?? Snapshot));

    [Fact]
    public void ScriptsStayWithinTheirLimits()
    {
        // Endless loops, runaway recursion, eval and reflection on the host object each stop the
        // script instead of returning text.
        foreach (var source in new[] { "while(true){}", "function f(){return f()} return f();", "return eval('1');", "return game.GetType();" })
            Assert.StartsWith("Script stopped: ", Evaluate(source).Error);
        foreach (var (source, error) in new[] {
            ("return 4;", "Return a text string from your script."),
            ("return 'x'.repeat(513);", "Output must fit in 512 characters and eight lines."),
            ("return 'a\\n'.repeat(8);", "Output must fit in 512 characters and eight lines."),
            ("return 'a\\u0007';", "Output contains unsupported characters."),
            ("return '" + new string('x', ScriptSandbox.SourceLimit) + "';", "Script or input is too large.") })
            Assert.Equal(new ScriptSandbox.Result("", error), Evaluate(source));
        // The snapshot input is capped separately at 64 KiB.
        Assert.Equal("Script or input is too large.", Evaluate("return '';", new string(' ', 64 * 1024 + 1)).Error);
        // No host modules, .NET namespaces or import helpers are visible to scripts.
        Assert.Equal("undefined,undefined,undefined", Evaluate("return [typeof require, typeof System, typeof importNamespace].join(',');").Text);
        // Tabs and up to eight lines pass; a trailing // comment does not swallow the wrapper.
        Assert.Equal(new ScriptSandbox.Result("a\tb" + string.Concat(Enumerable.Repeat("\nc", 7))), Evaluate("return 'a\\tb' + '\\nc'.repeat(7); // done"));
    }

    [Fact]
    public void WorkerAnswersOneRequestFromStandardInput()
    {
        // The console streams are process-wide, so they are always put back even when the worker
        // fails.
        static ScriptSandbox.Result Ask(string input)
        {
            var (stdin, stdout) = (Console.In, Console.Out);
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                Assert.Equal(0, ScriptSandbox.Worker());
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return JsonSerializer.Deserialize<ScriptSandbox.Result>(output.ToString())!;
        }
        Assert.Equal(new ScriptSandbox.Result("Height 64 · Overworld"),
            Ask(JsonSerializer.Serialize(new ScriptSandbox.Request(ScriptSandbox.Example, Snapshot))));
        // Bad input gives an error result rather than a crash, and the exit code stays 0.
        Assert.Equal(new ScriptSandbox.Result("", "Invalid script request."), Ask("{not json"));
        // Standard input is capped at 100 KiB.
        Assert.Equal(new ScriptSandbox.Result("", "Input is too large."), Ask(new string(' ', 100 * 1024 + 1)));
    }
}
