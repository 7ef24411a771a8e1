/*
 * Holds the actuator settings of one spray module and builds numbered default modules from
 * per-actuator defaults. Two separately built modules with matching actuators are equal because
 * the lists are compared item by item. The hash code is a constant, so equal instances always hash
 * alike.
 */
namespace ELBELIA.Sprayer.Settings;

public class SprayModuleSettings : IEquatable<SprayModuleSettings>
{
    public List<SprayerActuatorSettings> Actuators { get; set; }

    /// <summary>
    /// Builds a fresh list on each read, with default modules numbered 1 and 2.
    /// </summary>
    public static List<SprayModuleSettings> Defaults
    {
        get
        {
            return
            [
                GetDefault(1),
                GetDefault(2),
            ];
        }
    }

    #region IEquatable<SprayModuleSettings> Members

    /// <inheritdoc/>
    public bool Equals(SprayModuleSettings other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Covers both lists being null or being the same list instance; otherwise the lists are
        // compared item by item below, and a null list never equals a non-null one.
        if (Equals(Actuators, other.Actuators))
            return true;
        return Actuators != null && other.Actuators!= null && Actuators.SequenceEqual(other.Actuators);
    }

    #endregion

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // Requires an exact type match, so a derived instance never equals a base one.
        if (obj.GetType() != GetType())
            return false;
        return Equals((SprayModuleSettings)obj);
    }
    protected static internal SprayModuleSettings GetDefault(int moduleNumber)
    {
        return new SprayModuleSettings
        {
            Actuators = SprayerActuatorSettings.GetDefaults(moduleNumber),
        };
    }

    public static List<SprayModuleSettings> GetDefaults(int moduleCount)
    {
        var list = new List<SprayModuleSettings>();
        for (int i = 1; i <= moduleCount; i++)
        {
            list.Add(GetDefault(i));
        }

        return list;
    }

    /// <inheritdoc/>
    public override int GetHashCode() => 0;

    /// <inheritdoc/>
    public static bool operator ==(SprayModuleSettings left, SprayModuleSettings right) => Equals(left, right);

    /// <inheritdoc/>
    public static bool operator !=(SprayModuleSettings left, SprayModuleSettings right) => !Equals(left, right);
}
