/*
 * Stands in for the settings interface in tests through a dispatch proxy. Property setters write
 * to the dictionary and getters read it. Getters for unset values fall back to an empty string or
 * the type's default.
 */
using System.Reflection;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Tests.Settings;

/// <summary>An in-memory IAppSettings: properties live in <see cref="Values"/>; Save and the Clear calls do nothing.</summary>
public class ProxySettings : DispatchProxy
{
    public Dictionary<string, object?> Values { get; } = new();

    public static IAppSettings Create(params (string Name, object? Value)[] values)
    {
        var s = DispatchProxy.Create<IAppSettings, ProxySettings>();
        // The proxy object returned by DispatchProxy.Create is this class, so casting through
        // object reaches its dictionary.
        foreach (var (name, value) in values) ((ProxySettings)(object)s).Values[name] = value;
        return s;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        // Property accessors are named get_X and set_X, and name[4..] strips the prefix to get the
        // key. Any other member returns null.
        if (name.StartsWith("set_")) { Values[name[4..]] = args![0]; return null; }
        if (!name.StartsWith("get_")) return null;
        if (Values.TryGetValue(name[4..], out var v)) return v;
        // Unset strings read as "" rather than null. Value types get their default value, and
        // other types get null.
        return method.ReturnType == typeof(string) ? "" : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
