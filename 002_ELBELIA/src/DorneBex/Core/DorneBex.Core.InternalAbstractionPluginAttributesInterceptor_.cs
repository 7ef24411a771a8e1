#nullable enable

namespace DorneBex.Core;

/// <summary>
/// An attribute indicating accessors for a property are to be generated with an <see cref="IReactiveProperty{T}" />
/// change notifier.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
internal sealed class ReactivePropertyAttribute : Attribute
{
}
