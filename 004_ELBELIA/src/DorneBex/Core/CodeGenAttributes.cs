/*
 * Declares marker attributes that tag classes, structs, interfaces or the assembly with data about
 * view pairing, decoration, composition and injection. Each one only stores its constructor
 * arguments in read-only properties and has no behavior of its own.
 */
using System;

namespace DorneBex.Core
{
    /// <summary>
    /// Applied to a view class to name its view model type, as ActuatorControlsView does. Inherited
    /// = false keeps subclasses from picking it up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class AutoViewAttribute : Attribute
    {
        public AutoViewAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : Attribute
    {
        public DecoratorAttribute(Type type)
        {
            DecorateeType = type;
        }

        public Type DecorateeType { get; }
    }

    /// <summary>
    /// Assembly-level and allowed once per assembly. It records the name and namespace exactly as
    /// given, without checking them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : Attribute
    {
        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }

        public string CompositionRootName { get; }

        public string Namespace { get; }
    }

    /// <summary>
    /// AllowMultiple = true lets one type carry several of these, each with its own InjectAs value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute : Attribute
    {
        public InjectableAttribute(InjectAs injectionType)
        {
            InjectionType = injectionType;
        }

        public InjectAs InjectionType { get; }
    }

    /// <summary>
    /// Generic form that carries the service type as its type argument, so one type can be tagged
    /// several times with different services.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute<TService> : Attribute
    {
        public InjectableAttribute(InjectAs injectionType)
        {
            InjectionType = injectionType;
        }

        public InjectAs InjectionType { get; }
    }

    /// <summary>
    /// This attribute and the two below have no members, so their presence is the only information
    /// they carry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class InjectableCompositionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    internal sealed class ReactivePropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class ScreenMessageAttribute : Attribute
    {
    }
}
