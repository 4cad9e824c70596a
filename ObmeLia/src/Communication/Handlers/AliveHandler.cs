/*
 * Answers GET on the alive route with 204 and no body. HttpServer runs the EvteDex origin check
 * named in RouteOptions before this handler.
 */
namespace ObmeLia.Communication.Handlers;

using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using ObmeLia.Utilities;

public class AliveHandler: IGetHandler
{
    public IEnumerable<RouteOption> RouteOptions => new List<RouteOption>
    {
        RouteOption.EvteDex,
    };
    public async Task Get(IHttpListenerRequest request, IHttpListenerResponse response)
    {
        response.StatusCode = (int)HttpStatusCode.NoContent;
        await Task.CompletedTask;
    }
   
}
