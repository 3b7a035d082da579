/*
 * Status values for a service, from not installed through the pending transitions; each number is
 * set explicitly, so reordering the members would not change their values.
 */
namespace DesktopInterface
{
	public enum ServiceStatus
	{
		NotInstalled = 0,
		Running = 1,
		Stopped = 2,
		Paused = 3,
		StopPending = 4,
		StartPending = 5,
		StatusChanging = 6
	}
}
