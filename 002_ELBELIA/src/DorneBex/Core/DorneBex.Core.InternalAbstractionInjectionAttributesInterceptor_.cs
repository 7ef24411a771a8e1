#nullable enable

namespace DorneBex.Core;

/// <summary>
/// An attribute indicating an assembly defines the composition root.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
internal sealed class CompositionRootAttribute : Attribute
{
    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <value>The composition root name.</value>
    public string CompositionRootName { get; }

    /// <summary>
    /// Gets the namespace.
    /// </summary>
    /// <value>The namespace.</value>
    public string Namespace
    {
        // Get-only, so the value set in the constructor never changes afterwards.
        get;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CompositionRootAttribute" /> class.
    /// </summary>
    /// <param name="compositionRootName">Name of the composition root.</param>
    /// <param name="namespace">The namespace.</param>
    public CompositionRootAttribute(string compositionRootName, string @namespace)
    {
        // Neither argument is checked for null, and both are kept exactly as given. Only one such
        // attribute is allowed per assembly.
        this.CompositionRootName = compositionRootName;
        this.Namespace = @namespace;
    }
}

/// <summary>
/// An attribute indicating a class is injectable.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false, AllowMultiple = true)]
internal sealed class InjectableAttribute : Attribute
{
    /// <summary>
    /// Service descriptor injection types.
    /// </summary>
    public InjectAs InjectionType { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InjectableAttribute"/> class.
    /// </summary>
    /// <param name="injectionType">Type of the injection.</param>
    public InjectableAttribute(InjectAs injectionType)
    {
        // AllowMultiple is true, so one type may carry several of these, each with its own
        // InjectAs value.
        this.InjectionType = injectionType;
    }
}

/// <summary>
/// An attribute indicating a class is injectable.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false, AllowMultiple = true)]
internal sealed class InjectableAttribute<TService> : Attribute
{
    /// <summary>
    /// Service descriptor injection types.
    /// </summary>
    public InjectAs InjectionType { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InjectableAttribute"/> class.
    /// </summary>
    /// <param name="injectionType">Type of the injection.</param>
    public InjectableAttribute(InjectAs injectionType)
    {
        // This generic form also names TService. It too may repeat on one type, for example once
        // for each service type argument.
        this.InjectionType = injectionType;
    }
}

/// <summary>
/// An attribute indicating a class is a container of injectables for a specific composition root.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class InjectableCompositionAttribute : Attribute
{
}
