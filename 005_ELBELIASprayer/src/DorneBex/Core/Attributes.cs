#nullable enable
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm;
using System;
using System.Diagnostics.CodeAnalysis;

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a getter for a ViewModel.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = default, AllowMultiple = false)]
    internal sealed class AutoViewAttribute
        : Attribute
    {
        /// <summary>
        /// Initializes an instance of the <see cref="AutoViewAttribute"/> class.
        /// </summary>
        /// <param name="viewModelType">The underlying type of any <see cref="ViewModelBase{T}"/> to autogenerate.</param>
        public AutoViewAttribute(Type viewModelType)
        {
            // Inherited = default means false, so a subclass of the marked class does not carry
            // this marker. The type is stored without any check that it derives from
            // ViewModelBase<T>.
            ViewModelType = viewModelType;
        }

        /// <summary>
        /// Gets the underlying type of any <see cref="ViewModelBase{T}"/> to autogenerate.
        /// </summary>
        public Type ViewModelType { get; }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a decorator to a class that is marked as injectable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = default, AllowMultiple = false)]
    internal sealed class DecoratorAttribute
        : Attribute
    {
        /// <summary>
        /// Initializes an instance of the <see cref="DecoratorAttribute"/> class.
        /// </summary>
        /// <param name="type">The type being decorated.</param>
        public DecoratorAttribute(Type type)
        {
            // The decorator is the class that carries this attribute, and the argument names the
            // decorated type. A class can name only one decoratee, since AllowMultiple is false.
            DecorateeType = type;
        }

        /// <summary>
        /// Gets the type being decorated.
        /// </summary>
        public Type DecorateeType { get; }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Specifies the generated CompositionRoot name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute
        : Attribute
    {
        /// <summary>
        /// Gets the name to use for the generated CompositionRoot.
        /// </summary>
        public string CompositionRootName { get; }

        /// <summary>
        /// Gets the namespace to use when generating the composition root.
        /// </summary>
        public string? Namespace { get; }

        /// <summary>
        /// Initializes a <see cref="CompositionRootAttribute"/>.
        /// </summary>
        /// <param name="compositionRootName">Teh name to use for the CompositionRoot in the generated code.</param>
        /// <param name="namespace">The namespace to use for the generated CompositionRoot.</param>
        public CompositionRootAttribute(string compositionRootName, string? @namespace)
        {
            // Attribute arguments must be compile-time constants, so the name is fixed when the
            // assembly is built.
            CompositionRootName = compositionRootName;
            // A null namespace is stored as null; this constructor picks no default. AllowMultiple
            // = false means an assembly carries at most one of these.
            Namespace = @namespace;
        }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a service to the <see cref="IContainerBuilder"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = default)]
    internal sealed class InjectableAttribute
        : Attribute
    {
        /// <summary>
        /// Gets the injection type to use.
        /// </summary>
        public InjectAs InjectionType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InjectableAttribute"/> class.
        /// </summary>
        /// <param name="injectionType">The injection type.</param>
        public InjectableAttribute(InjectAs injectionType)
        {
            // AllowMultiple = true lets one type carry several of these, each with its own
            // InjectAs value. Values outside the defined InjectAs members are stored as given.
            InjectionType = injectionType;
        }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Marks a type as injectable and explicitly injects it as particular service type.
    /// </summary>
    /// <typeparam name="TService">The service type to inject the type as.</typeparam>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    internal sealed class InjectableAttribute<TService>
        : Attribute
    {

        /// <summary>
        /// Gets the injection type to use.
        /// </summary>
        public InjectAs InjectionType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InjectableAttribute"/> class.
        /// </summary>
        /// <param name="injectionType">The injection type.</param>
        public InjectableAttribute(InjectAs injectionType)
        {
            // TService is not stored in any member, so the service type is known only from the
            // attribute's type argument. Generic attributes need C# 11 or later, and that argument
            // cannot use type parameters, so it must be a closed type.
            InjectionType = injectionType;
        }
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a composition method that encapsulates registration for a set of related types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = default)]
    internal sealed class InjectableCompositionAttribute
        : Attribute
    {
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a backing field and partial property definitions for a <see cref="ReactiveProperty{T}"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = default, AllowMultiple = false)]
    internal sealed class ReactivePropertyAttribute
        : Attribute
    {
    }
}

namespace DorneBex.Core
{
    /// <summary>
    /// Adds a <see cref="ScreenMessage"/> getter to the specified <see cref="ViewModelBase{T}"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = default)]
    internal sealed class ScreenMessageAttribute
        : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScreenMessageAttribute"/> class.
        /// </summary>
        public ScreenMessageAttribute()
        {
        }
    }
}
