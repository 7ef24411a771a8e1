namespace ELBELIA.Sprayer.Device.Actuators;

public partial class SprayerActuatorModule
{
	/// <summary>
	/// The mirror of ReregisterProperties: the boom settings and data sources are withdrawn, and on module 1 the
	/// pressure ones too. The digital-input commands stay registered, so the input mode can still be switched back.
	/// </summary>
	private void UnregisterProperties()
	{
		FlowRateCoefficientProperties.ForEach(UnregisterFlowRateCoefficientSetting);
		FlowRateProperties.ForEach(UnregisterFlowRateDataSource);
		ApplicationRateProperties.ForEach(UnregisterApplicationRateDataSource);
		ApplicationRateMinimumThresholdProperties.ForEach(UnregisterMinimumThresholdSetting);
		ApplicationRateMaximumThresholdProperties.ForEach(UnregisterMaximumThresholdSetting);
		// The pressure properties exist on module 1 only.
		if (base.ModuleNumber == 1)
		{
			UnregisterSetting(PressureCoefficientProperty);
			UnregisterSetting(PressureOffsetProperty);
			UnregisterDataSource(PressureProperty);
			UnregisterSetting(PressureMinimumThresholdProperty);
			UnregisterSetting(PressureMaximumThresholdProperty);
		}
	}
}
