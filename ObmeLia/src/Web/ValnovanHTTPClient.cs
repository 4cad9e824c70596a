/*
 * Concrete client that limits requests to URIs accepted by WebUtilities.IsValidValnovanUri and,
 * when it builds its own HttpClient, validates server certificates through
 * IServerCertificateService.
 */
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using System;
using System.Net.Http;

namespace ObmeLia.Web
{
    public sealed class ValnovanHTTPClient : BaseHTTPClient
    {
        public ValnovanHTTPClient(
            ISerializeService serializeService,
            IServerCertificateService serverCertificateService,
            IAuthenticodeCertificateService authenticodeCertificateService,
            IConnectionService connectionService,
            IProcessInfoService processInfoService,
            IProcessService processService,
            HttpClient client = null) : base(
                serializeService,
                authenticodeCertificateService,
                connectionService,
                processInfoService,
                processService)
        {
            // The handler, and with it the certificate callback, is used only when no client is
            // passed in; a supplied HttpClient keeps whatever validation it was built with, and
            // this handler then goes unused.
            var clientHandler = new HttpClientHandler();
            clientHandler.ServerCertificateCustomValidationCallback += serverCertificateService.ServerCertificateValidation;
            this.HttpClient = client ?? new HttpClient(clientHandler);
            this.EnforceValnovanSignedCheck = false;
        }

        /// <summary>
        /// Accepts only URIs that WebUtilities.IsValidValnovanUri allows. Every JSON call and
        /// DownloadFile depend on this.
        /// </summary>
        public override bool CheckUriValidity(Uri requestUri)
        {
            return WebUtilities.IsValidValnovanUri(requestUri, null);
        }
    }
}
