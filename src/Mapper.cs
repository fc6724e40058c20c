/*
 * Finds, for each source and target type pair, the properties that can be copied, and caches that
 * list under a string key made from both full type names. GetMapping returns the cached array, or
 * calls CacheMapping to build it once through GetMatchingProperties. The cache and the debugging
 * switch are static, so every caller shares them.
 */
using System.Diagnostics;
using Aldavo.Environment.Helpers.Reflector.Models;

namespace Aldavo.Environment.Helpers.Reflector;

internal static class Mapper
{
    #region Properties

    private static readonly Dictionary<string, PropertyMap[]> MappingCache = new();
    /// <summary>
    /// This is checked only while a map is being built, so pairs that are already cached never
    /// print their mismatch messages again.
    /// </summary>
    public static bool EnableDebugging = false;

    #endregion

    #region Mapping Cache

    public static IEnumerable<PropertyMap> CacheMapping<TSource, TTarget>()
        where TSource : class
        where TTarget : class
    {
        var key = GetMapKey<TSource, TTarget>();
        lock (MappingCache)
        {
            // A pair is never rebuilt, so registering the same pair twice throws instead of replacing
            // the first map.
            if (MappingCache.ContainsKey(key)) throw new Exception($"A mapping between {typeof(TSource).FullName} and {typeof(TTarget).FullName} already exists");

            var map = GetMatchingProperties<TSource, TTarget>().ToArray();
            MappingCache.Add(key, map);

            if (EnableDebugging) Debug.WriteLine($"Reflector : Mapped {typeof(TSource).FullName} over {typeof(TTarget).FullName} properties");

            return map;
        }
    }

    public static IEnumerable<PropertyMap> GetMapping<TSource, TTarget>()
        where TSource : class
        where TTarget : class
    {
        var key = GetMapKey<TSource, TTarget>();
        // The check and the build share one lock, so threads meeting a new pair at once build it
        // once and the later ones read the stored map.
        lock (MappingCache)
        {
            // After a pair's first use, every later Over call returns from here and skips reflection.
            if (MappingCache.ContainsKey(key)) return MappingCache[key];

            if (EnableDebugging)
            {
                Debug.WriteLine("Reflector : To speed up reflection process you can set up the mapping between on Server startup using " +
                                $"Reflector.CacheMapping<{typeof(TSource).FullName}, {typeof(TTarget).FullName}>()");
            }

            // An unregistered pair is built and stored here on first use, so the startup hint above
            // prints only once per pair.
            return CacheMapping<TSource, TTarget>();
        }
    }

    #endregion

    #region Mapping

    /// <summary>
    /// Pairs properties in two passes. First, each readable source property of enum or
    /// nullable-enum type is paired with the writable target property of the same name, without
    /// checking the target's type, because Over writes an int. Second, the remaining readable
    /// source properties are paired only when the same-named target property is writable and both
    /// types match once any Nullable wrapper is removed.
    /// </summary>
    private static List<PropertyMap> GetMatchingProperties<TSource, TTarget>()
        where TSource : class
        where TTarget : class
    {
        var sourceProperties = typeof(TSource).GetProperties();
        var targetProperties = typeof(TTarget).GetProperties();
        var warnedProps = new List<string>();

        var result = new List<PropertyMap>();

        // Find enums
        var rawSourceEnums = sourceProperties
            .Where(sp => sp.PropertyType.IsEnum || sp.PropertyType.IsGenericType
                         && sp.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                         && sp.PropertyType.GenericTypeArguments.Any(gta => gta.IsEnum));
        result.AddRange(
            rawSourceEnums
                .SelectMany(sep => targetProperties, (sep, tp) => new { sep, tp })
                .Where(p => p.sep.Name == p.tp.Name && p.sep.CanRead && p.tp.CanWrite)
                .Select(p => new PropertyMap
                {
                    Name = p.sep.Name,
                    IsEnum = true,

                    SourceProperty = p.sep,
                    TargetProperty = p.tp
                })
                .ToList()
        );

        // Map plain properties
        var rawSourceProperties = sourceProperties
            .Where(sp => result
                .All(p => p.Name != sp.Name) && sp.CanRead);

        // Names the enum pass already claimed are filtered out, so no property is mapped twice. An
        // enum property whose target was missing or read-only was not claimed, so it reaches this
        // loop and is reported.
        foreach (var sourceProperty in rawSourceProperties)
        {
            var targetProperty = targetProperties
                .FirstOrDefault(tp => tp.Name == sourceProperty.Name);

            if (targetProperty is null)
            {
                if (EnableDebugging)
                {
                    Debug.WriteLine($"Reflector : [{typeof(TSource).FullName}] Target Property named {sourceProperty.Name} doesn't exists");
                    // Recording the name keeps it out of the closing summary, so each property is
                    // reported once.
                    warnedProps.Add(sourceProperty.Name);
                }

                continue;
            }

            if (!targetProperty.CanWrite)
            {
                if (EnableDebugging)
                {
                    Debug.WriteLine("Reflector : " +
                                    $"[{typeof(TSource).FullName}] Target Property named {sourceProperty.Name} exists, but is not writable");
                    warnedProps.Add(sourceProperty.Name);
                }

                continue;
            }

            // Get real type
            var targetType = targetProperty.PropertyType.IsGenericType &&
                             targetProperty.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                ? targetProperty.PropertyType.GetGenericArguments()[0]
                : targetProperty.PropertyType;
            // Both sides are unwrapped the same way: an int? source and an int target pair up, but
            // int and long do not.
            var sourceType = sourceProperty.PropertyType.IsGenericType &&
                             sourceProperty.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                ? sourceProperty.PropertyType.GetGenericArguments()[0]
                : sourceProperty.PropertyType;

            if (targetType != sourceType)
            {
                if (EnableDebugging)
                {
                    Debug.WriteLine("Reflector : " +
                                    $"[{typeof(TSource).FullName}] Target Property named {sourceProperty.Name} exists, but PropertyType differs:\n" +
                                    $"  - Source Type: {sourceProperty.PropertyType.FullName}\n" +
                                    $"  - Target Type: {targetProperty.PropertyType.FullName}");
                    warnedProps.Add(sourceProperty.Name);
                }

                continue;
            }

            // IsEnum keeps its default of false, which marks this as a plain map.
            result.Add(new PropertyMap { Name = sourceProperty.Name, SourceProperty = sourceProperty, TargetProperty = targetProperty });
        }

        // Log Remaining DIFF only if Debugging
        var remainingProps = sourceProperties
            .Where(sp => result.All(p => p.Name != sp.Name) && !warnedProps.Contains(sp.Name))
            .ToArray();
        // Source properties that were neither mapped nor already warned about, such as unreadable
        // ones, are listed here together.
        if (remainingProps.Any() && EnableDebugging)
        {
            Debug.WriteLine($"Reflector : [{typeof(TSource).FullName}] Could not find this Properties on target Type : " +
                            string.Join(", ", remainingProps.Select((p) => p.Name)));
        }

        return result;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Dots and plus signs become underscores, so Ns.A mapped to Ns.B gives Reflector_Ns_A_Ns_B.
    /// The result is null if either type has no full name.
    /// </summary>
    private static string? GetMapKey<TSource, TTarget>()
    {
        var sourceName = typeof(TSource).FullName;
        var targetName = typeof(TTarget).FullName;

        if (string.IsNullOrEmpty(sourceName) || string.IsNullOrEmpty(targetName)) return null;

        return $"Reflector_{sourceName.Replace(".", "_").Replace("+", "_")}_{targetName.Replace(".", "_").Replace("+", "_")}";
    }

    #endregion
}
