/*
 * Numbered implicitly from Idle = 0, so inserting a member shifts every later value.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
	public enum ServiceStatus
	{
        Idle,
        Running,
        Stopped,
        NotInstalled,
        Unknown,
        ContinuePending,
        Paused,
        PausePending,
        StartPending,
        StopPending
	}
}
