using System;

namespace DorneBex.Core
{
	/// <summary>
	/// Associates the decorated class with the type of its ViewModel.
	/// </summary>
	[global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class AutoViewAttribute : global::System.Attribute
	{
        /// <summary>
        /// The type is stored exactly as passed, with no check that it is a view model or that it
        /// is non-null.
        /// </summary>
        public AutoViewAttribute(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public global::System.Type ViewModelType { get; }
    }

    /// <summary>
    /// Indicates that a type will be an explicit decorator for a type.
    /// 
    /// It is your responsibility to ensure that the class has all of the
    /// constructors of its decoratee, with the addition of the decoratee type
    /// being injected, obviously.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DecoratorAttribute : global::System.Attribute
    {
        /// <summary>
        /// The decorator must expose every constructor of the decoratee plus a parameter of the
        /// decoratee type, since that is how the decoratee is handed in.
        /// </summary>
        public DecoratorAttribute(Type type)
        {
            DecorateeType = type;
        }

        public Type DecorateeType { get; }
    }

    /// <summary>
    /// Indicates that the package should specify a composition root with the specified name.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    internal sealed class CompositionRootAttribute : global::System.Attribute
	{
		/// <summary>
		/// The name of the composition root
		/// </summary>
		public string CompositionRootName { get; }

        /// <summary>
        /// The namespace that the composition root will be placed in.
        /// </summary>
        public string Namespace { get; }

        /// <summary>
        /// Both values are stored unchecked, so an empty or invalid name or namespace only surfaces
        /// in what is generated from them.
        /// </summary>
        public CompositionRootAttribute(string compositionRootName, string @namespace)
        {
            CompositionRootName = compositionRootName;
            Namespace = @namespace;
        }
    }

    /// <summary>
    /// Indicates that an implementation-less interface class will be automatically
    /// generated to power this service and indicate what lifecycle this injectable service should have.
    /// Do not specify the namespace of a class with this attribute. Ensure that the class is within the global namespace.
    /// 
    /// And additional similar interface can be generated with different lifetime values for specific types.
    /// </summary>
    [global::System.AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Interface,
        AllowMultiple = true,
        Inherited = false)]
	internal sealed class InjectableAttribute : global::System.Attribute
	{
		public InjectAs InjectionType { get; }
		
		/// <summary>
		/// AllowMultiple is true, so one type may carry several of these attributes, each with its
		/// own lifetime.
		/// </summary>
		public InjectableAttribute(InjectAs injectionType)
		{
			InjectionType = injectionType;
		}
	}

    /// <summary>
    /// Indicates that an implementation-less interface class will be automatically
    /// generated to power this service and indicate what lifecycle this injectable service should have.
    /// Do not specify the namespace of a class with this attribute. Ensure that the class is within the global namespace.
    /// 
    /// And additional similar interface can be generated with different lifetime values for specific types.
    /// </summary>
    [global::System.AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Interface,
        AllowMultiple = true,
        Inherited = false)]
	internal sealed class InjectableAttribute<TService> : global::System.Attribute
	{
		public InjectAs InjectionType { get; }
		
		/// <summary>
		/// The generic form names the service type through TService, so a type can register under
		/// several service types with different lifetimes.
		/// </summary>
		public InjectableAttribute(InjectAs injectionType)
		{
			InjectionType = injectionType;
		}
	}

    /// <summary>
    /// Indicates that a class will be used for composition rather than a singleton service.
    /// Do not specify the namespace of a class with this attribute. Ensure that the class is within
    /// the global namespace.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class InjectableCompositionAttribute
			: global::System.Attribute
	{
	}

	/// <summary>
	/// Indicates that a field or property to automatically generate an immutable reactive property.
	/// </summary>
	[global::System.AttributeUsage(global::System.AttributeTargets.Property | global::System.AttributeTargets.Field,
		Inherited = false,
		AllowMultiple = false)]
	internal sealed class ReactivePropertyAttribute : global::System.Attribute
	{
		/// <summary>
		/// Applies only to properties and fields, and at most once per member, since AllowMultiple
		/// is false.
		/// </summary>
		public ReactivePropertyAttribute()
		{
		}
	}

	/// <summary>
	/// Indicates that a class will be consumed as a route by the package's screen management.
	///
	/// Convention based requires:
	/// Class ends in "Page" to automatically mark itself as a route (unless its declared abstract).
	///   - Always compare against the suffix because it may have an enclosing type that comes before it.
	///
	/// Explicitly marking requires applying the attribute and having it NOT think it itself is a page.
	/// </summary>
	[global::System.AttributeUsage(global::System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class ScreenMessageAttribute : global::System.Attribute
	{
		/// <summary>
		/// Marks a class as a route when its name does not end in "Page"; the suffix check must use
		/// the end of the name because an enclosing type may come before it.
		/// </summary>
		public ScreenMessageAttribute()
		{
		}
	}
}
