using ObmeLia.Communication.RouteOptions;
using System.Collections.Generic;

namespace ObmeLia.Communication.Handlers
{
    /// <summary>
    /// A route's handler; its route options are enforced before it runs.
    /// </summary>
    public interface IHandler
    {
        IEnumerable<RouteOption> RouteOptions { get; }
    }
}
