#nullable enable

namespace DorneBex.Core;

/// <summary>
/// An attribute indicating a type implements <see cref="IScreenMessage" />.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class ScreenMessageAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ScreenMessageAttribute" /> class.
    /// </summary>
    public ScreenMessageAttribute()
    {
    }
}
