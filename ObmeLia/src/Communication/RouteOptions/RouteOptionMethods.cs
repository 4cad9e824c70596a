/*
 * Builds a new enforcement for each RouteOption value on every call; the EvteDex case ignores the
 * service arguments. An unmapped value throws ArgumentException, which HttpServer reports as 500.
 */
using System;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;

namespace ObmeLia.Communication.RouteOptions;

public static class RouteOptionMethods
{
    public static IRouteOptionEnforcement Enforcement(this RouteOption option, IAuthenticodeCertificateService authenticodeCertificateService,
        IConnectionService connectionService, IProcessInfoService processInfoService, IProcessService processService)
    {
        return option switch
        {
            RouteOption.EvteDex => new EvteDexEnforcement(),
            _ => throw new ArgumentException("Each route option must have an enforcement"),
        };
    }
}
