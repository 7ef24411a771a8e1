// Stands in for the host's trait provider (ELBELIA.Alta.Map.ITraitProvider): the map trait a device's data source is
// saved under, named and flagged by the CustomizeTrait handlers (the template context's one event), typed from the
// property's value type.
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Alta.Map
{
    public interface ITraitProvider
    {
        event EventHandler<DevicePropertyTraitCustomizationEventArgs>? CustomizeTrait;

        Task<Trait> GetTraitForDataSource(IDeviceProperty property);
    }

    public class TraitProvider : ITraitProvider
    {
        private readonly TemplateContext _templates;

        public TraitProvider(TemplateContext templates) => _templates = templates;

        public event EventHandler<DevicePropertyTraitCustomizationEventArgs>? CustomizeTrait
        {
            add => _templates.CustomizeTrait += value;
            remove => _templates.CustomizeTrait -= value;
        }

        public Task<Trait> GetTraitForDataSource(IDeviceProperty property)
        {
            var args = _templates.CustomizeTraitOf(property);
            var type = Nullable.GetUnderlyingType(property.ValueType) ?? property.ValueType;
            var dataType = type == typeof(bool) ? DataType.Boolean
                : type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ? DataType.Integer
                : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? DataType.Decimal
                : type == typeof(DateTime) ? DataType.Date
                : DataType.String;
            var trait = new Trait(args.Name, args.DisplayName, dataType) { Repetitive = args.IsRepetitive };
            if (property.DevicePropertyUnits?.DefaultUnit is { } unit)
            {
                trait.SetUnits(unit);
            }

            return Task.FromResult(trait);
        }
    }
}
