/*
 * Callback type for uZone events; the argument carries untyped event data.
 */
namespace uZone
{
    public delegate void EventCallback(object eventArg);
}
