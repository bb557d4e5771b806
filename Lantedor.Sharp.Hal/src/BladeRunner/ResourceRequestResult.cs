/*
 * Outcome codes returned by SetAccessoryConnectivity: accepted, accepted but needing a reboot, or
 * one of three rejection reasons.
 */
namespace Lantedor.Sharp.Hal.BladeRunner
{
    public enum ResourceRequestResult
    {
        ResourceAccepted = 0,
        ResourceAcceptedRebootRequired = 1,
        ResourceNotAcceptedLocked = 2,
        ResourceNotAcceptedInvalidConfiguration = 3,
        ResourceNotAcceptedNeedBIOS = 4
    }
}
