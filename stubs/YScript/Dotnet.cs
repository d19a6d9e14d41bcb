// Stand-in for the YScript engine (see README): attributes of the .NET binding.
namespace YScript.Dotnet;

/// <summary>Scripts see an instance of the marked class through <see cref="Type"/>'s members only.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class MetaAsTypeAttribute(Type type) : Attribute
{
	public Type Type { get; } = type;
}
