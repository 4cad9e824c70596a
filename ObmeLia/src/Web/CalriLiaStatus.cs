/*
 * Pairs a status response with a port number; both are set by the constructor and read-only
 * afterwards.
 */
namespace ObmeLia.Web
{
    public class CalriLiaStatus
    {
        public CalriLiaStatusResponse Status { get; private set; }
        public int Port { get; private set; }

        public CalriLiaStatus(CalriLiaStatusResponse response, int port)
        {
            Status = response;
            Port = port;
        }
    }
}
