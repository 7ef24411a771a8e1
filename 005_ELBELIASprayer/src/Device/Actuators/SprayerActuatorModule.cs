/*
 * Turns a sprayer actuator module's digital inputs into per-boom flow rate and application rate
 * data sources, each with its calibration and threshold settings. On module 1 only, it also adds a
 * system pressure reading. The constructor creates every property once and keeps it in the lists
 * and properties below, then calls UnregisterProperties; ReregisterProperties later registers
 * those same instances again. The properties are registered again only when both the base
 * IsEnabled state and _digitalSensorsEnabled are on. Either side can trigger this:
 * EnableModule/DisableModule or EnableDigitalSensors/DisableDigitalSensors. Pressure is computed
 * in PressureReadingReceived from the frequency on digital input 0, which is why module 1 does not
 * turn that input into a boom.
 */
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.DeviceProperties;
using ELBELIA.Sprayer.Device.Sensors;
using Microsoft.Extensions.Logging;
using SELVEREN.Common.Units;
using ELBELIA.Sprayer.Properties;
using static ELBELIA.Devices.VCG.DeviceProperties.VCGProperties;

namespace ELBELIA.Sprayer.Device.Actuators;

public partial class SprayerActuatorModule : ActuatorModule, ISprayerActuatorModule
{
	/// <summary>
	/// Initial value of every per-boom application rate maximum threshold setting, in liters per
	/// hectare.
	/// </summary>
	public const double DefaultApplicationRateMaximumThreshold = 100d;

	public const double DefaultApplicationRateMinimumThreshold = 1d;

	/// <summary>
	/// Initial pulses-per-liter value of every BoomNFlowRateCoefficient setting.
	/// </summary>
	public const double DefaultFlowRateCoefficient = 4700d;

	/// <summary>
	/// Initial Hz-per-kPa divisor for pressure: kPa = frequency / coefficient + offset.
	/// </summary>
	public const double DefaultPressureCoefficient = 0.9505194;

	public const double DefaultPressureMaximumThreshold = 100d;

	public const double DefaultPressureMinimumThreshold = 1d;

	/// <summary>
	/// Initial kPa offset added after dividing by the coefficient; the setting registered with it
	/// is read-only.
	/// </summary>
	public const double DefaultPressureOffset = -193.915125;

	/// <summary>
	/// Set by the digital sensor toggles and read by EnableModule/DisableModule, so either side can
	/// later re-register or unregister the properties.
	/// </summary>
	private bool _digitalSensorsEnabled;

	/// <summary>
	/// One entry per boom, in the same order as the per-boom lists below, so the same index always
	/// refers to the same boom.
	/// </summary>
	public IReadOnlyList<IBoomSensorData> BoomSensorDataList { get; private set; }

	public IReadOnlyList<DeviceProperty<double>> ApplicationRateProperties { get; private set; }

	public IReadOnlyList<DeviceSetting<double>> FlowRateCoefficientProperties { get; private set; }

	public IReadOnlyList<DeviceSetting<double>> ApplicationRateMaximumThresholdProperties { get; private set; }

	public IReadOnlyList<DeviceSetting<double>> ApplicationRateMinimumThresholdProperties { get; private set; }

	public IReadOnlyList<DeviceProperty<double>> FlowRateProperties { get; private set; }

	/// <summary>
	/// This and the other pressure members stay null unless ModuleNumber is 1.
	/// </summary>
	public DeviceSetting<double> PressureCoefficientProperty { get; private set; }

	public DeviceSetting<double> PressureOffsetProperty { get; private set; }

	public DeviceSetting<double> PressureMinimumThresholdProperty { get; private set; }

	public DeviceSetting<double> PressureMaximumThresholdProperty { get; private set; }

	public DeviceProperty<double> PressureProperty { get; private set; }

	public SprayerActuatorModule(IVCGFirmwareDevice firmwareDevice, string moduleName, byte address, ILoggerFactory loggerFactory)
		: base(firmwareDevice, moduleName, address, loggerFactory)
	{
		// Pressure uses digital input 0, so only module 1 creates the pressure members and
		// subscribes to that input.
		if (base.ModuleNumber == 1)
		{
			RegisterPressureProperties();
		}
		// Runs after the pressure registration, and both run before UnregisterProperties, so every
		// list and setting exists before any later re-registration reads them.
		RegisterApplicationRateProperties();
		UnregisterProperties();
	}

	public void DisableDigitalSensors()
	{
		// The flag is stored even while the module is disabled, so EnableModule can act on it
		// later.
		_digitalSensorsEnabled = false;
		if (base.IsEnabled)
		{
			UnregisterProperties();
		}
	}

	public void EnableDigitalSensors()
	{
		_digitalSensorsEnabled = true;
		if (base.IsEnabled)
		{
			ReregisterProperties();
		}
	}

	protected override async Task DisableModule()
	{
		await base.DisableModule();
		// When the flag is off, DisableDigitalSensors has already unregistered the properties, so
		// nothing is done here.
		if (_digitalSensorsEnabled)
		{
			UnregisterProperties();
		}
	}

	protected override void Dispose(bool disposing)
	{
		// The boom sensor entries are disposed before the base module.
		BoomSensorDataList.ForEach(delegate(IBoomSensorData data)
		{
			data.Dispose();
		});
		base.Dispose(disposing);
	}

	protected override async Task EnableModule()
	{
		await base.EnableModule();
		if (_digitalSensorsEnabled)
		{
			ReregisterProperties();
		}
	}

	private async void PressureReadingReceived(object sender, DevicePropertyValueReceivedEventArgs e)
	{
		// Example with default settings: 500 Hz gives 500 / 0.9505194 - 193.915125 ≈ 332.11 kPa,
		// and 0 Hz gives the offset, -193.915 kPa. The coefficient's validator lower bound is
		// double.Epsilon.
		double pressureFrequency = Convert.ToDouble(e.Value);
		await e.HandleAsync(async delegate
		{
			await PressureProperty.TrySetValueAsync(pressureFrequency / PressureCoefficientProperty.Value + PressureOffsetProperty.Value, true, false).ConfigureAwait(continueOnCapturedContext: false);
		}).ConfigureAwait(continueOnCapturedContext: false);
	}

	private void RegisterApplicationRateProperties()
	{
		List<DeviceSetting<double>> flowRateCoefficientSettings = new List<DeviceSetting<double>>();
		List<DeviceProperty<double>> applicationRateProperties = new List<DeviceProperty<double>>();
		List<DeviceProperty<double>> flowRateProperties = new List<DeviceProperty<double>>();
		List<DeviceSetting<double>> minimumThresholdSettings = new List<DeviceSetting<double>>();
		List<DeviceSetting<double>> maximumThresholdSettings = new List<DeviceSetting<double>>();
		List<IBoomSensorData> boomSensorDataList = new List<IBoomSensorData>();
		// Module 1 starts at boom 1 because input 0 is skipped; module n > 1 starts at (n - 1) *
		// 8. For example, with eight inputs each, module 1 gives booms 1–7, module 2 gives 8–15
		// and module 3 gives 16–23.
		int boomNumber = ((base.ModuleNumber == 1) ? 1 : ((base.ModuleNumber - 1) * 8));
		for (int i = 0; i < base.DigitalInputData.DigitalInputReadingProperties.Count; i++)
		{
			// Input 0 of module 1 carries the pressure frequency, not a boom flow meter.
			if (base.ModuleNumber == 1 && i == 0)
			{
				continue;
			}
			// The validator's lower bound is double.Epsilon, which keeps the pulses-per-liter
			// coefficient above zero.
			DeviceSetting<double> flowRateCoefficientSetting = RegisterSetting<double>($"Boom{boomNumber}FlowRateCoefficient", string.Format(Resources.FlowRateCoefficientSettingName, boomNumber), Resources.FlowRateCoefficientSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(double.Epsilon, double.MaxValue, 0), new DecimalValueFormatter(5, 0), new DevicePropertyUnits(Unit.PulsesPerLiter, Unit.PulsesPerLiter, Unit.PulsesPerGallon), DefaultFlowRateCoefficient);
			// Flow coefficients sort from 1 upward, after the pressure coefficient (-1) and offset
			// (0).
			flowRateCoefficientSetting.SortOrder = boomNumber;
			flowRateCoefficientSettings.Add(flowRateCoefficientSetting);
			string flowRatePropertyName = $"Boom{boomNumber}FlowRate";
			string flowRateDisplayName = string.Format(Resources.FlowRateDataSourceName, boomNumber);
			DevicePropertyUnits units = new DevicePropertyUnits(Unit.LitersPerMinute, Unit.LitersPerMinute, Unit.GallonsPerMinute);
			DeviceProperty<double> flowRateProperty = RegisterProperty(new DeviceProperty<double>(flowRatePropertyName, flowRateDisplayName, null, isReadOnly: false, null, new DecimalPropertyValueValidator(0.0, double.MaxValue, 3), new DecimalValueFormatter(4, 3), units)).AsDataSource();
			flowRateProperties.Add(flowRateProperty);
			string applicationRatePropertyName = $"Boom{boomNumber}ApplicationRate";
			string applicationRateDisplayName = string.Format(Resources.ApplicationRateDataSourceName, boomNumber);
			units = new DevicePropertyUnits(Unit.LitersPerHectare, Unit.LitersPerHectare, Unit.GallonsPerAcre);
			DeviceProperty<double> applicationRateProperty = RegisterProperty(new DeviceProperty<double>(applicationRatePropertyName, applicationRateDisplayName, null, isReadOnly: false, null, new DecimalPropertyValueValidator(0.0, double.MaxValue, 3), new DecimalValueFormatter(4, 3), units)).AsDataSource();
			applicationRateProperties.Add(applicationRateProperty);
			// On module 1, i is never 0 here, so isFirst is false for every boom of that module.
			bool isFirst = i == 0;
			bool isLast = i == base.DigitalInputData.DigitalInputReadingProperties.Count - 1;
			// Links the raw input reading to this boom's coefficient and its two output data
			// sources.
			boomSensorDataList.Add(new BoomSensorData(base.DigitalInputData.DigitalInputReadingProperties[i], flowRateCoefficientSetting, flowRateProperty, applicationRateProperty, boomNumber, base.ModuleNumber, isFirst, isLast));
			DeviceSetting<double> minimumThresholdSetting = RegisterSetting<double>($"Boom{boomNumber}ApplicationRateMinimumThreshold", string.Format(Resources.ApplicationRateMinimumThresholdSettingName, boomNumber), Resources.ApplicationRateMinimumThresholdSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(0.0, float.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.LitersPerHectare, Unit.LitersPerHectare, Unit.GallonsPerAcre), DefaultApplicationRateMinimumThreshold);
			// Each boom's thresholds sort as a pair, minimum at 100 + 2b and maximum right after.
			// For boom 3 that is 106 and 107, which follows the pressure thresholds at 100 and
			// 101.
			minimumThresholdSetting.SortOrder = 100 + boomNumber * 2;
			minimumThresholdSettings.Add(minimumThresholdSetting);
			DeviceSetting<double> maximumThresholdSetting = RegisterSetting<double>($"Boom{boomNumber}ApplicationRateMaximumThreshold", string.Format(Resources.ApplicationRateMaximumThresholdSettingName, boomNumber), Resources.ApplicationRateMaximumThresholdSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(0.0, float.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.LitersPerHectare, Unit.LitersPerHectare, Unit.GallonsPerAcre), DefaultApplicationRateMaximumThreshold);
			maximumThresholdSetting.SortOrder = 100 + boomNumber * 2 + 1;
			maximumThresholdSettings.Add(maximumThresholdSetting);
			boomNumber++;
		}
		// The public lists are assigned only after the loop ends; with no digital inputs they are
		// empty.
		FlowRateCoefficientProperties = flowRateCoefficientSettings;
		FlowRateProperties = flowRateProperties;
		ApplicationRateProperties = applicationRateProperties;
		ApplicationRateMinimumThresholdProperties = minimumThresholdSettings;
		ApplicationRateMaximumThresholdProperties = maximumThresholdSettings;
		BoomSensorDataList = boomSensorDataList;
	}

	private void RegisterPressureProperties()
	{
		// Kept above zero by its validator because PressureReadingReceived divides by it.
		PressureCoefficientProperty = RegisterSetting("SystemPressureCoefficient", Resources.PressureCoefficientSettingName, Resources.PressureCoefficientSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(double.Epsilon, double.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.HertzPerKiloPascal, Unit.HertzPerKiloPascal, Unit.HertzPerPsi), DefaultPressureCoefficient);
		PressureCoefficientProperty.SortOrder = -1;
		PressureOffsetProperty = RegisterSetting("SystemPressureOffset", Resources.PressureOffsetSettingName, Resources.PressureOffsetSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: true, new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.KiloPascals, Unit.KiloPascals, Unit.Psi), DefaultPressureOffset);
		PressureOffsetProperty.SortOrder = 0;
		// Its validator allows negative values because the negative offset can push a low
		// frequency below zero kPa.
		PressureProperty = RegisterProperty(new DeviceProperty<double>("Pressure", Resources.PressureDataSourceName, null, isReadOnly: false, null, new DecimalPropertyValueValidator(double.MinValue, double.MaxValue, 3), new DecimalValueFormatter(4, 3), new DevicePropertyUnits(Unit.KiloPascals, Unit.KiloPascals, Unit.Psi))).AsDataSource();
		// Subscribed once, here; PressureReadingReceived then converts each frequency reading on
		// input 0.
		base.DigitalInputData.DigitalInputReadingProperties[0].ValueReceived += PressureReadingReceived;
		PressureMinimumThresholdProperty = RegisterSetting("PressureMinimumThreshold", Resources.PressureMinimumThresholdSettingName, Resources.PressureMinimumThresholdSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(0.0, float.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.KiloPascals, Unit.KiloPascals, Unit.Psi), DefaultPressureMinimumThreshold);
		PressureMinimumThresholdProperty.SortOrder = 100;
		PressureMaximumThresholdProperty = RegisterSetting("PressureMaximumThreshold", Resources.PressureMaximumThresholdSettingName, Resources.PressureMaximumThresholdSettingDescription, VCGPropertyGroups.DigitalInputsGrouping, null, null, isReadOnly: false, new DecimalPropertyValueValidator(0.0, float.MaxValue, 3), DefaultFloatFormatter, new DevicePropertyUnits(Unit.KiloPascals, Unit.KiloPascals, Unit.Psi), DefaultPressureMaximumThreshold);
		PressureMaximumThresholdProperty.SortOrder = 101;
	}

	private void ReregisterProperties()
	{
		// The digital input commands are re-registered before the properties built on their
		// readings.
		ReRegisterDigitalInputCommands();
		// Each group is first re-registered with the module and then marked as a setting or data
		// source again.
		FlowRateCoefficientProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			RegisterProperty(prop);
		});
		FlowRateCoefficientProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			prop.AsSetting(prop.PropertyGroup);
		});
		FlowRateProperties.ForEach(delegate(DeviceProperty<double> prop)
		{
			RegisterProperty(prop);
		});
		FlowRateProperties.ForEach(delegate(DeviceProperty<double> prop)
		{
			prop.AsDataSource();
		});
		ApplicationRateProperties.ForEach(delegate(DeviceProperty<double> prop)
		{
			RegisterProperty(prop);
		});
		ApplicationRateProperties.ForEach(delegate(DeviceProperty<double> prop)
		{
			prop.AsDataSource();
		});
		ApplicationRateMinimumThresholdProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			RegisterProperty(prop);
		});
		ApplicationRateMinimumThresholdProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			prop.AsSetting(prop.PropertyGroup);
		});
		ApplicationRateMaximumThresholdProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			RegisterProperty(prop);
		});
		ApplicationRateMaximumThresholdProperties.ForEach(delegate(DeviceSetting<double> prop)
		{
			prop.AsSetting(prop.PropertyGroup);
		});
		// Same condition as in the constructor, so the pressure members are non-null here.
		if (base.ModuleNumber == 1)
		{
			RegisterProperty(PressureCoefficientProperty);
			PressureCoefficientProperty.AsSetting(PressureCoefficientProperty.PropertyGroup);
			RegisterProperty(PressureOffsetProperty);
			// Uses the coefficient's group; both were registered under DigitalInputsGrouping, so
			// the group is the same.
			PressureOffsetProperty.AsSetting(PressureCoefficientProperty.PropertyGroup);
			RegisterProperty(PressureProperty);
			PressureProperty.AsDataSource();
			RegisterProperty(PressureMinimumThresholdProperty);
			PressureMinimumThresholdProperty.AsSetting(PressureMinimumThresholdProperty.PropertyGroup);
			RegisterProperty(PressureMaximumThresholdProperty);
			PressureMaximumThresholdProperty.AsSetting(PressureMaximumThresholdProperty.PropertyGroup);
		}
	}

	/// <summary>
	/// The coefficient and threshold entries are settings and go through UnregisterSetting.
	/// </summary>
	private void UnregisterFlowRateCoefficientSetting(DeviceSetting<double> prop)
	{
		UnregisterSetting(prop);
	}

	/// <summary>
	/// The flow rate and application rate entries are data sources and go through
	/// UnregisterDataSource.
	/// </summary>
	private void UnregisterFlowRateDataSource(DeviceProperty<double> prop)
	{
		UnregisterDataSource(prop);
	}

	private void UnregisterApplicationRateDataSource(DeviceProperty<double> property)
	{
		UnregisterDataSource(property);
	}

	private void UnregisterMinimumThresholdSetting(DeviceSetting<double> prop)
	{
		UnregisterSetting(prop);
	}

	private void UnregisterMaximumThresholdSetting(DeviceSetting<double> prop)
	{
		UnregisterSetting(prop);
	}
}
