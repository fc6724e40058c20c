/*
 * Checks the trace text that Reflector writes when its debugging switch is on. Capture hooks a
 * collecting listener into Trace, sets the switch and runs the action. It then always switches
 * debugging off and unhooks the listener before it returns the text, so no later test sees either.
 * The tests search that text for the expected reports and for their absence.
 */
using System.Diagnostics;
using System.Text;

namespace Aldavo.Environment.Helpers.Reflector.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other, since
/// Trace.Listeners is global as well.
/// </summary>
[CollectionDefinition(nameof(DebuggingTests), DisableParallelization = true)]
public class DebuggingCollection;

// The debugging switch is static: these tests run alone and switch it back off.
[Collection(nameof(DebuggingTests))]
public class DebuggingTests
{
    private class CapturingListener : TraceListener
    {
        public readonly StringBuilder Text = new();
        public override void Write(string? message) => Text.Append(message);
        public override void WriteLine(string? message) => Text.AppendLine(message);
    }

    private static string Capture(bool debugging, Action action)
    {
        var listener = new CapturingListener();
        Trace.Listeners.Add(listener);
        try
        {
            Reflector.Configure(c => c.EnableDebugging(debugging));
            action();
        }
        finally
        {
            Reflector.Configure(c => c.EnableDebugging(false));
            Trace.Listeners.Remove(listener);
        }

        return listener.Text.ToString();
    }

    /// <summary>
    /// Each property is one case: Kept pairs, Missing has no target, ReadOnly has no target setter,
    /// Widened differs in type, and WriteOnly cannot be read.
    /// </summary>
    private class ReportSource
    {
        public int Kept { get; set; }
        public int Missing { get; set; }
        public int ReadOnly { get; set; }
        public int Widened { get; set; }
        public int WriteOnly { set { } }
    }

    private class ReportTarget
    {
        public int Kept { get; set; }
        public int ReadOnly => 0;
        public long Widened { get; set; }
    }

    [Fact]
    public void Debugging_reports_each_unpaired_property_once_per_pair()
    {
        var first = Capture(true, () => Reflector.Map(new ReportSource()).ToNew<ReportTarget>());
        // The pair is known after the first run, so the second run is expected to print nothing,
        // because reports come once per pair.
        var again = Capture(true, () => Reflector.Map(new ReportSource()).ToNew<ReportTarget>());

        Assert.Contains("set up the mapping", first);
        Assert.Contains("Target Property named Missing doesn't exists", first);
        Assert.Contains("Target Property named ReadOnly exists, but is not writable", first);
        Assert.Contains("Target Property named Widened exists, but PropertyType differs", first);
        Assert.Contains("Could not find this Properties on target Type : WriteOnly", first);
        Assert.Contains("Mapped", first);
        Assert.DoesNotContain("Kept", first);
        Assert.Equal("", again);
    }

    private class RegisteredSource { public int Missing { get; set; } }
    private class RegisteredTarget;
    private class QuietSource { public int Missing { get; set; } }
    private class QuietTarget;

    [Fact]
    public void Registration_prints_no_hint_and_debugging_off_prints_nothing()
    {
        // Registering under debugging still reports unpaired properties, but it does not print the
        // hint to register that a first Map prints.
        var registered = Capture(true, () => Reflector.Configure(c => c.AddDefaultMapping<RegisteredSource, RegisteredTarget>()));
        Assert.Contains("Missing doesn't exists", registered);
        Assert.DoesNotContain("set up the mapping", registered);

        Assert.Equal("", Capture(false, () => Reflector.Map(new QuietSource()).ToNew<QuietTarget>()));
    }
}
