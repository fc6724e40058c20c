/*
 * Checks how Reflector copies properties: ToNew builds a target, Over writes onto a given one and
 * returns it, and a pair is worked out once and reused. The tests pin which properties pair, how
 * enums and nulls are written, how a failed write is reported and when a pair may be registered.
 * They also check that threads meeting a new pair at once each get their own values back.
 */
namespace Aldavo.Environment.Helpers.Reflector.Tests;

// The map cache is static, so each test has its own source and target classes.
public class MappingTests
{
    public enum Color { Red, Green, Blue }

    private class NewSource { public int Id { get; set; } public string? Name { get; set; } }
    private class NewTarget { public int Id { get; set; } public string? Name { get; set; } }

    [Fact]
    public void ToNew_builds_a_target_with_the_source_values()
    {
        var target = Reflector.Map(new NewSource { Id = 4, Name = "four" }).ToNew<NewTarget>();

        Assert.Equal(4, target.Id);
        Assert.Equal("four", target.Name);
        // A null source is expected to give a target left at its defaults; the type argument is
        // spelled out because null carries none.
        Assert.Equal(0, Reflector.Map<NewSource>(null!).ToNew<NewTarget>().Id);
    }

    private class OverSource { public int Id { get; set; } }
    private class OverTarget { public int Id { get; set; } public string? Note { get; set; } }

    [Fact]
    public async Task Over_copies_onto_the_given_target_and_keeps_unpaired_values()
    {
        var existing = new OverTarget { Id = 1, Note = "kept" };

        var result = Reflector.Map(new OverSource { Id = 2 }).Over(existing);

        Assert.Same(existing, result);
        Assert.Equal(2, result.Id);
        Assert.Equal("kept", result.Note);
        await OverFromThreadsAtOnce<OverSource>(rounds: 20);
    }

    /// <summary>
    /// These classes are generic so that every type argument makes new closed types, which gives a
    /// pair that no earlier round has cached.
    /// </summary>
    private class RaceSource<T> { public int Id { get; set; } }
    private class RaceTarget<T> { public int Id { get; set; } }

    // Each round's threads meet a pair that is not cached yet, and must share its one map.
    private static async Task OverFromThreadsAtOnce<T>(int rounds)
    {
        // There are at least two threads even on one processor, and the countdown reaches zero
        // only once every task has started.
        using var ready = new CountdownEvent(Math.Max(2, System.Environment.ProcessorCount));
        var go = false;
        // LongRunning gives each task its own thread, so spinning tasks cannot take up pool
        // threads that the other tasks still wait for.
        var copies = Enumerable.Range(1, ready.InitialCount).Select(id => Task.Factory.StartNew(() =>
        {
            ready.Signal();
            while (!Volatile.Read(ref go)) Thread.SpinWait(1);
            return Reflector.Map(new RaceSource<T> { Id = id }).Over(new RaceTarget<T>()).Id;
        }, TaskCreationOptions.LongRunning)).ToArray();
        ready.Wait();
        // The tasks are released together only after all of them have signalled, so their first
        // Map calls overlap.
        Volatile.Write(ref go, true);

        // WhenAll keeps task order, so task i must have read back exactly i, which shows that no
        // thread's values reached another's target.
        Assert.Equal(Enumerable.Range(1, copies.Length), await Task.WhenAll(copies));
        // Each round nests T once more (OverSource, then RaceSource<OverSource>, then
        // RaceSource<RaceSource<OverSource>>), which makes 20 fresh pairs.
        if (rounds > 1) await OverFromThreadsAtOnce<RaceSource<T>>(rounds - 1);
    }

    private class RuleSource
    {
        public int? NullableToPlain { get; set; }
        public int PlainToNullable { get; set; }
        public int Widened { get; set; }
        public int ReadOnly { get; set; }
        public int NotOnTarget { get; set; }
    }

    private class RuleTarget
    {
        public int NullableToPlain { get; set; }
        public int? PlainToNullable { get; set; }
        public long Widened { get; set; } = 9;
        public int ReadOnly => 9;
    }

    [Fact]
    public void Pairs_only_same_types_once_Nullable_is_removed()
    {
        var source = new RuleSource { NullableToPlain = 1, PlainToNullable = 2, Widened = 3, ReadOnly = 4, NotOnTarget = 5 };

        var target = Reflector.Map(source).ToNew<RuleTarget>();

        Assert.Equal(1, target.NullableToPlain);
        Assert.Equal(2, target.PlainToNullable);
        // Widened keeps its initial 9 because int and long do not pair, ReadOnly has no setter,
        // and NotOnTarget is skipped.
        Assert.Equal(9, target.Widened);
        Assert.Equal(9, target.ReadOnly);
    }

    private class EnumSource { public Color AsInt { get; set; } public Color? AsNullable { get; set; } public Color? NullOne { get; set; } public Color Same { get; set; } }
    private class EnumTarget { public int AsInt { get; set; } public int? AsNullable { get; set; } public int? NullOne { get; set; } = 7; public Color Same { get; set; } }

    [Fact]
    public void Enums_are_written_as_their_number()
    {
        var source = new EnumSource { AsInt = Color.Blue, AsNullable = Color.Green, NullOne = null, Same = Color.Blue };

        var target = Reflector.Map(source).ToNew<EnumTarget>();

        Assert.Equal(2, target.AsInt);
        Assert.Equal(1, target.AsNullable);
        // Blue and Green are 2 and 1; a null source value is expected to overwrite the target's 7
        // with null.
        Assert.Null(target.NullOne);
        Assert.Equal(Color.Blue, target.Same);
    }

    private class BadEnumSource { public Color Shade { get; set; } }
    private class BadEnumTarget { public string? Shade { get; set; } }

    [Fact]
    public void A_failed_write_is_wrapped_with_the_property_and_target_names()
    {
        // A Color cannot be stored in a string property, and the failure is expected as a plain
        // Exception that names the property and the target type.
        var error = Assert.Throws<Exception>(() => Reflector.Map(new BadEnumSource()).Over(new BadEnumTarget()));

        Assert.Equal("Reflector: Property Shade could not be mapped on BadEnumTarget", error.Message);
        Assert.IsType<ArgumentException>(error.InnerException);
    }

    private class RegisteredSource { public int Id { get; set; } }
    private class RegisteredTarget { public int Id { get; set; } }
    private class UsedSource { public int Id { get; set; } }
    private class UsedTarget { public int Id { get; set; } }

    [Fact]
    public void A_pair_registers_once_and_not_after_its_first_use()
    {
        // Configure is expected to accept null without error.
        Reflector.Configure(null);
        Reflector.Configure(c => c.AddDefaultMapping<RegisteredSource, RegisteredTarget>());
        Assert.Equal(3, Reflector.Map(new RegisteredSource { Id = 3 }).ToNew<RegisteredTarget>().Id);

        var again = Assert.Throws<Exception>(() => Reflector.Configure(c => c.AddDefaultMapping<RegisteredSource, RegisteredTarget>()));
        Assert.StartsWith("A mapping between", again.Message);

        // A first Map of a pair fixes it, so registering that pair afterwards must throw too.
        Reflector.Map(new UsedSource()).ToNew<UsedTarget>();
        Assert.Throws<Exception>(() => Reflector.Configure(c => c.AddDefaultMapping<UsedSource, UsedTarget>()));
    }
}
