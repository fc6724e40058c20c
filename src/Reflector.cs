/*
 * Map wraps a source object for copying. Configure runs a fluent setup whose calls take effect in
 * order, so enabling debugging before AddDefaultMapping makes that pair's match messages appear.
 */
using Aldavo.Environment.Helpers.Reflector.Models;

namespace Aldavo.Environment.Helpers.Reflector;

public static class Reflector
{
    public static Cloneable<TSource> Map<TSource>(TSource source) where TSource : class
        => new(source);

    public static void Configure(Action<ReflectorConfigurator>? configureAction)
    {
        var configurator = new ReflectorConfigurator();

        if (configureAction == null) return;

        configureAction.Invoke(configurator);
    }
}

public class ReflectorConfigurator
{
    public ReflectorConfigurator AddDefaultMapping<TSource, TTarget>()
        where TSource : class
        where TTarget : class
    {
        // This throws if the pair is already cached, including by an earlier call.
        Mapper.CacheMapping<TSource, TTarget>();

        return this;
    }

    public ReflectorConfigurator EnableDebugging(bool isEnabled)
    {
        Mapper.EnableDebugging = isEnabled;

        return this;
    }
}
