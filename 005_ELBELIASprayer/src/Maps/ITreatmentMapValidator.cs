/*
 * Validates a treatment map along a pattern direction and lists treatments that conflict under the
 * given settings.
 */
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Navigation;

namespace ELBELIA.Sprayer.Maps;
public interface ITreatmentMapValidator
{
    Task<IReadOnlyList<string>> GetConflictingTreatments(ValidationSettings validationSettings);
    Task<bool> Validate(PatternDirection validationDirection);
}
