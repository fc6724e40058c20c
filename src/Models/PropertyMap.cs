/*
 * Pairs one source property with one target property. IsPlain is always the opposite of IsEnum, so
 * a default map is plain.
 */
using System.Reflection;

namespace Aldavo.Environment.Helpers.Reflector.Models;

internal struct PropertyMap
{
    public string Name { get; init; }

    public PropertyInfo SourceProperty { get; init; }
    public PropertyInfo TargetProperty { get; init; }

    public bool IsEnum { get; init; }
    public bool IsPlain => !IsEnum;
}
