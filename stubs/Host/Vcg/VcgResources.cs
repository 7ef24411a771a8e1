// Stands in for the VCG device framework's shared strings (ELBELIA.Devices.VCG.Properties.Resources).
namespace ELBELIA.Devices.VCG.Properties
{
    public static class Resources
    {
        public static string On => "On";
        public static string Off => "Off";
        public static string An_error_occurred_while_turning_on__0_ => "An error occurred while turning on {0}.";
        public static string An_error_occurred_while_turning_off__0_ => "An error occurred while turning off {0}.";
        public static string Error_Turning_On_Actuator => "Error Turning On Actuator";
        public static string Error_Turning_Off_Actuator => "Error Turning Off Actuator";
    }
}
