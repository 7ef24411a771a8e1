// Stands in for host pieces the plot-collector devices take: the on/off setting formatter and the text-length
// validator (ELBELIA.Devices.DeviceProperties.BooleanValueFormatter, TextPropertyValueValidator) and the host
// container's Lazy<T> services (ELBELIA.Alta.Hosting.LazyService<T>: a service resolved from the asking container on
// first use).
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>Shows a bool setting as On/Off.</summary>
    public class BooleanValueFormatter : YesNoBooleanFormatter
    {
        protected override string TrueText => "On";
        protected override string FalseText => "Off";
    }
}

namespace ELBELIA.Alta.Hosting
{
    /// <summary>Lazy&lt;T&gt; as the host's containers give it: the service resolved when first used.</summary>
    public sealed class LazyService<T> : Lazy<T> where T : notnull
    {
        public LazyService(IServiceProvider services)
            : base(() => services.GetRequiredService<T>())
        {
        }
    }
}

namespace ELBELIA.Devices.DeviceProperties
{
    /// <summary>Accepts text of <paramref name="minimumLength" /> to <paramref name="maximumLength" /> characters.</summary>
    public class TextPropertyValueValidator : IDevicePropertyValueValidator
    {
        private readonly int _minimumLength;
        private readonly int _maximumLength;

        public TextPropertyValueValidator(int minimumLength, int maximumLength)
        {
            _minimumLength = minimumLength;
            _maximumLength = maximumLength;
        }

        public string? Validate(object? value)
        {
            var length = (value as string)?.Length ?? 0;
            return length < _minimumLength || length > _maximumLength
                ? $"The text must be {_minimumLength} to {_maximumLength} characters long."
                : null;
        }

        public object? Coerce(object? value) =>
            value is string s && s.Length > _maximumLength ? s[.._maximumLength] : value;
    }
}
