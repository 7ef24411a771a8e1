#nullable enable

namespace DorneBex.Core;

/// <summary>
/// An attribute indicating a class is an AutoView
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
internal sealed class AutoViewAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoViewAttribute" /> class.
    /// </summary>
    public AutoViewAttribute(Type viewModelType)
    {
        // Only one is allowed per class and it is not inherited, so each derived view must declare
        // its own.
        this.ViewModelType = viewModelType;
    }

    /// <summary>
    /// Gets the view model type for this view.
    /// </summary>
    /// <value>The view model type.</value>
    public Type ViewModelType { get; }
}
