/*
 * Error kinds with explicit integer values zero through seven, fixed independently of declaration
 * order.
 */
namespace uZone
{
	public enum ErrorCode : int {
		InstanceStartFailed = 0,
		NodeNotAvailable = 1,
		NoPortAvailable = 2,
		GameNotAvailable = 3,
		UnknownError = 4,
		BadMessageBody = 5,
		BadMessageHeader = 6,
		BadInstanceIdFormat = 7
	} // enum ErrorCode
}
