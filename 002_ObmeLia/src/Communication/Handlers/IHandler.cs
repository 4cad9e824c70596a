namespace ObmeLia.Communication.Handlers;

using System.Collections.Generic;
using ObmeLia.Communication.RouteOptions;

/// <summary>
/// A route's handler; its route options are enforced before it runs.
/// </summary>
public interface IHandler
{
    IEnumerable<RouteOption> RouteOptions { get; }
}
