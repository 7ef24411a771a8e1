/*
 * Identifies the harvest AB-line capture setup steps, plus Failure and NoStep markers.
 */
namespace ELBELIA.Gnss.Plugin
{
    public enum HarvestAbLineCaptureSetupStep
    {
        Step1,
        Step2,
        Step3,
        Failure,
        NoStep
    }
}
