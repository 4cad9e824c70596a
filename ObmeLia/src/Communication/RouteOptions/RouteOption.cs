/*
 * Options a handler lists; RegisterController forwards its handler's list as HandlerRouteOptions.
 */
namespace ObmeLia.Communication.RouteOptions;

public enum RouteOption
{
    EvteDex,
    ValnovanSigned
}
