/*
 * Holds one source object and copies its mapped properties onto a target; Mapper builds the target
 * type's map the first time it is used.
 */
namespace Aldavo.Environment.Helpers.Reflector.Models;

public readonly struct Cloneable<TSource> where TSource : class
{
    private readonly TSource? _source;

    public Cloneable(TSource? source)
    {
        _source = source;
    }

    public TTarget ToNew<TTarget>() where TTarget : class
    {
        // TTarget needs a public parameterless constructor. With a null source, this new instance
        // is returned without mapping.
        var newTarget = Activator.CreateInstance<TTarget>();

        return Over(newTarget);
    }

    public TTarget Over<TTarget>(TTarget target) where TTarget : class
    {
        // With a null source there is nothing to read, so the target is returned unchanged.
        if (_source is null) return target;

        var map = Mapper.GetMapping<TSource, TTarget>();

        foreach (var compatiblePropertyMap in map)
        {
            // The read happens outside the try block, so read errors propagate unwrapped. Only
            // write errors are wrapped with the property name and the target's runtime type name.
            var sourceValue = compatiblePropertyMap.SourceProperty.GetValue(_source, null);
            try
            {
                if (compatiblePropertyMap.IsPlain)
                {
                    compatiblePropertyMap.TargetProperty.SetValue(target, sourceValue, null);
                    continue;
                }

                if (compatiblePropertyMap.IsEnum)
                {
                    // The value is written as its GetHashCode result, which for an int-backed enum
                    // is its numeric value. A null nullable enum writes null.
                    compatiblePropertyMap.TargetProperty.SetValue(target, sourceValue?.GetHashCode(), null);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Reflector: Property " + compatiblePropertyMap.TargetProperty.Name +
                                    " could not be mapped on " + target.GetType().Name, e);
            }
        }

        return target;
    }
}
