#nullable enable

namespace DorneBex.Core;

/// <summary>
/// An attribute indicating a class is a service decorator.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class DecoratorAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DecoratorAttribute"/> class.
    /// </summary>
    /// <param name="type">Type of the decorator.</param>
    public DecoratorAttribute(Type type)
    {
        // The type is stored as passed. Only one is allowed per class, and subclasses do not
        // inherit it.
        this.DecorateeType = type;
    }

    /// <summary>
    /// Gets the <see cref="Type"/> of the decorator class.
    /// </summary>
    /// <value>The type of the decorator.</value>
    public Type DecorateeType { get; }
}
