/*
 * Wraps one HTTP response. Success is true only when the response is non-null and its status is
 * 2xx.
 */
using System.Net.Http;

namespace ObmeLia.Health
{
    public class DeviceHealthReportResult
    {
        public bool Success => Response?.IsSuccessStatusCode == true;

        public HttpResponseMessage Response { get; private set; }

        public DeviceHealthReportResult(HttpResponseMessage response)
        {
            Response = response;
        }
    }

}
