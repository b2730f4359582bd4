/*
 * Events passed to callbacks and listeners, numbered implicitly from zero in declaration order, so
 * inserting a member shifts later values.
 */
namespace uZone
{
    public enum EventCode : int {
        UzoneError,
        UzoneConnected,
        UzoneDisconnected,
        UzoneNodeConnected,
        UzoneNodeDisconnected,
        UzoneInstanceStarted,
        UzoneInstanceStopped,
        UzoneNodeList,
        UzoneInstanceList,
        UzoneInstanceTypeList,
        /// <summary>
        /// On a server instance, receiving this event also quits the application.
        /// </summary>
        UzoneTerminate
    } // enum EventCode
} // namespace uZone
