using ObmeLia.Extensions;

namespace ObmeLia.Communication.Handlers
{
    /// <summary>
    /// Runs a GET handler to completion for callers that do not await it, so its exceptions, such as
    /// HttpListenerException, reach the caller's try.
    /// </summary>
    public class GetHandlerWrapper
    {
        private readonly IGetHandler handler;

        public GetHandlerWrapper(IGetHandler handler)
        {
            this.handler = handler;
        }

        public void GetHandle(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            handler.Get(request, response).GetAwaiter().GetResult();
        }
    }
}
