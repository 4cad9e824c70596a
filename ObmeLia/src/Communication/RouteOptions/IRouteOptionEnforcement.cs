namespace ObmeLia.Communication.RouteOptions;

using ObmeLia.Extensions;

/// <summary>
/// Checks a request before its handler runs; a failed check throws HttpListenerException with the
/// status to answer.
/// </summary>
public interface IRouteOptionEnforcement
{
    void Enforce(IHttpListenerRequest request, IHttpListenerResponse response);
}
