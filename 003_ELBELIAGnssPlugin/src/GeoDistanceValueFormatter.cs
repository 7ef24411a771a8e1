/*
 * Turns GeoDistance property values into text with two decimals and a short unit name, and parses
 * such text back. GetUnit and GetValue apply the same 0.5 threshold, so the number always matches
 * its unit. Units other than Metric, Meters and Imperial fall back to metres.
 */
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using GARRINIX.Units;
using System;

namespace ELBELIA.Gnss.Plugin;

public class GeoDistanceValueFormatter : IDevicePropertyValueFormatter
{
	public string GetValueAsString(object value, Units unit)
	{
		if (value is GeoDistance distance)
		{
			double val = GetValue(distance, unit);
			string unitString = GetUnit(distance, unit).ToShortString();
			// For example, 1,234 m with Units.Metric is 1.234 km, which is over 0.5, so the output
			// is 1.23 with the kilometre short name.
			return $"{val:N2} {unitString}";
		}
		// Values that are not GeoDistance use ToString, and a null value returns null.
		return value?.ToString();
	}

	public object GetValueFromString(string value)
	{
		if (!string.IsNullOrEmpty(value))
		{
			var parts = value.Split(' ');
			if (parts.Length > 0)
			{
				var valText = parts[0];
				double val = Convert.ToDouble(valText.Trim());
				if (parts.Length > 1)
				{
					var unit = parts[1];
					if (unit.Equals(Unit.Kilometer.ToShortString()))
					{
						return new GeoDistance() { Kilometers = val };
					}
					else if (unit.Equals(Unit.Feet.ToShortString()))
					{
						return new GeoDistance() { Feet = val };

					}
					else if (unit.Equals(Unit.Mile.ToShortString()))
					{
						return new GeoDistance() { Miles = val };

					}
				}
				// Text with no unit token, or with an unmatched one, goes to the
				// GeoDistance(double) constructor.
				return new GeoDistance(val);
			}
		}
		// Null or empty text yields a default GeoDistance.
		return default(GeoDistance);
	}
	public static Unit GetUnit(GeoDistance value, Units unit)
	{
		switch (unit)
		{
			case Units.Metric:
			case Units.Meters:
				// For example, 400 m is 0.4 km, which is not over 0.5, so the unit is metres.
				return value.Kilometers > 0.5 ? Unit.Kilometer : Unit.Meter;
			case Units.Imperial:
				var miles = value.Miles;
				return miles > 0.5 ? Unit.Mile : Unit.Feet;
		}
		return Unit.Meter;
	}
	public static double GetValue(GeoDistance value, Units unit)
	{
		switch (unit)
		{
			case Units.Metric:
			case Units.Meters:
				return value.Kilometers > 0.5 ? value.Kilometers : value.Meters;
			case Units.Imperial:
				var miles = value.Miles;
				return miles > 0.5 ? value.Miles : value.Feet;
		}
		return value.Meters;
	}
}
