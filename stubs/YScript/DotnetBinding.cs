// Stand-in for the YScript engine (see README): the .NET binding behind OpenDotnetLib.
using System.Reflection;
using YScript.Dotnet;
using YScript.Hosting;

namespace YScript.Libraries;

/// <summary>
/// Reflection over the public instance members that scripts may reach on a .NET object: those
/// of its class, or of the type named by its <see cref="MetaAsTypeAttribute"/> (with the
/// interfaces that type extends).
/// </summary>
internal static class DotnetBinding
{
	private static readonly Dictionary<Type, Type[]> ExposedTypes = new();

	private static Type[] Exposed(object target)
	{
		var type = target.GetType();
		lock (ExposedTypes)
		{
			if (!ExposedTypes.TryGetValue(type, out var types))
			{
				var exposed = type.GetCustomAttribute<MetaAsTypeAttribute>(true)?.Type ?? type;
				ExposedTypes[type] = types = exposed.IsInterface ? [exposed, .. exposed.GetInterfaces()] : [exposed];
			}
			return types;
		}
	}

	private static PropertyInfo? Property(object target, string name) =>
		Exposed(target).Select(t => t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)).FirstOrDefault(p => p != null);

	/// <summary><c>obj.name</c>: a property's value, or a function calling the methods of that name.</summary>
	public static int Index(IScript script)
	{
		var target = script.ToUserData(1);
		var name = script.ToString(2);
		if (target == null || name == null)
		{
			script.PushNil();
			return 1;
		}

		if (Property(target, name) is { } property && property.GetIndexParameters().Length == 0)
		{
			script.PushValue(property.GetValue(target));
			return 1;
		}

		var methods = Exposed(target)
			.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
			.Where(m => m.Name == name && !m.IsSpecialName && !m.ContainsGenericParameters)
			.ToArray();
		if (methods.Length == 0)
			script.PushNil();
		else
			script.PushFunction(s => Invoke(s, methods));
		return 1;
	}

	/// <summary><c>obj.name = value</c> on a writable property.</summary>
	public static int NewIndex(IScript script)
	{
		var target = script.ToUserData(1);
		var name = script.ToString(2);
		var property = target == null || name == null ? null : Property(target, name);
		if (property is not { CanWrite: true })
			throw new ScriptException($"pas de propriété modifiable '{name}'.");
		property.SetValue(target, Convert(script, 3, property.PropertyType));
		return 0;
	}

	/// <summary>Called as <c>obj:Method(...)</c>: the overload whose parameters fit the arguments.</summary>
	private static int Invoke(IScript script, MethodInfo[] methods)
	{
		var target = script.ToUserData(1) ?? throw new ScriptException($"'{methods[0].Name}' s'appelle avec ':' sur un objet .NET.");
		var count = script.Top() - 1;
		foreach (var method in methods.OrderBy(m => m.GetParameters().Length))
		{
			var parameters = method.GetParameters();
			if (count > parameters.Length || parameters.Skip(count).Any(p => !p.HasDefaultValue && !p.IsDefined(typeof(ParamArrayAttribute))))
				continue;
			if (!TryConvertArguments(script, parameters, count, out var arguments))
				continue;

			object? result;
			try
			{
				result = method.Invoke(target, arguments);
			}
			catch (TargetInvocationException error)
			{
				throw error.InnerException ?? error;
			}
			if (method.ReturnType == typeof(void))
				return 0;
			script.PushValue(result);
			return 1;
		}
		throw new ScriptException($"aucune surcharge de '{methods[0].Name}' ne prend ces {count} argument(s).");
	}

	private static bool TryConvertArguments(IScript script, ParameterInfo[] parameters, int count, out object?[] arguments)
	{
		arguments = new object?[parameters.Length];
		for (var i = 0; i < parameters.Length; i++)
		{
			var parameter = parameters[i];
			if (i >= count)
			{
				arguments[i] = parameter.IsDefined(typeof(ParamArrayAttribute))
					? Array.CreateInstance(parameter.ParameterType.GetElementType()!, 0)
					: parameter.DefaultValue;
				continue;
			}
			if (!Fits(script, i + 2, parameter.ParameterType))
				return false;
			arguments[i] = Convert(script, i + 2, parameter.ParameterType);
		}
		return true;
	}

	private static bool Fits(IScript script, int index, Type type)
	{
		var underlying = Nullable.GetUnderlyingType(type) ?? type;
		return script.Type(index) switch
		{
			ScriptValueType.Nil or ScriptValueType.None => !type.IsValueType || underlying != type,
			ScriptValueType.False or ScriptValueType.True => underlying == typeof(bool) || type == typeof(object),
			ScriptValueType.Number => underlying.IsPrimitive && underlying != typeof(bool) || underlying == typeof(decimal) || type == typeof(object),
			ScriptValueType.String => type == typeof(string) || type == typeof(object) || underlying.IsEnum,
			ScriptValueType.UserData => type.IsInstanceOfType(script.ToUserData(index)),
			_ => type == typeof(object)
		};
	}

	private static object? Convert(IScript script, int index, Type type)
	{
		var value = DotnetExtensions.ToObject(script, index);
		var underlying = Nullable.GetUnderlyingType(type) ?? type;
		if (value == null || type.IsInstanceOfType(value))
			return value;
		if (underlying.IsEnum && value is string name)
			return Enum.Parse(underlying, name, true);
		return System.Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
	}
}
