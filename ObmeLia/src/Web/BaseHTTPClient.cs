/*
 * Abstract HTTP client that sends GET and POST requests through an HttpClient the subclass
 * assigns, tagging each with the current culture as Accept-Language. DownloadFile, PostJson and
 * GetJson first ask the subclass's CheckUriValidity and throw ArgumentException for a rejected
 * URI; Post sends without that check. The methods differ on failure: Post turns any exception into
 * false, GetJson logs and returns null, and PostJson and DownloadFile let exceptions reach the
 * caller.
 */
using Common.Logging;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeLia.Web
{
    public abstract class BaseHTTPClient : IBaseHTTPClient
    {
        /// <summary>
        /// Not set by this class; a derived constructor has to assign it before any request method
        /// runs, or every request fails on a null client.
        /// </summary>
        protected HttpClient HttpClient;
        private readonly ISerializeService serializeService;
        private readonly IAuthenticodeCertificateService authenticodeCertificateService;
        private readonly IConnectionService connectionService;
        private readonly IProcessInfoService processInfoService;
        private readonly IProcessService processService;
        protected bool EnforceValnovanSignedCheck;

        private static ILog logger = LogManager.GetLogger<BaseHTTPClient>();
        /// <summary>
        /// Gatekeeper for DownloadFile, PostJson and GetJson; returning false makes them throw
        /// ArgumentException before any request is built.
        /// </summary>
        public abstract bool CheckUriValidity(Uri requestUri);

        public BaseHTTPClient(
            ISerializeService serializeService,
            IAuthenticodeCertificateService authenticodeCertificateService,
            IConnectionService connectionService,
            IProcessInfoService processInfoService,
            IProcessService processService)
        {
            this.serializeService = serializeService;
            this.authenticodeCertificateService = authenticodeCertificateService;
            this.connectionService = connectionService;
            this.processInfoService = processInfoService;
            this.processService = processService;
        }

        /// <summary>
        /// Sends an empty POST with the given Origin header and reports whether the status is 2xx;
        /// any exception, cancellation included, is logged and yields false instead of propagating.
        /// </summary>
        public async Task<bool> Post(Uri requestUri, string origin, CancellationToken token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            request.Headers.Add("Origin", origin);
            request.Headers.AcceptLanguage.Add(
            new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.ToString()));

            try
            {
                var response = await this.HttpClient.SendAsync(request, token);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                logger.Error("Error: request could not be completed", ex);
                return false;
            }
        }

        /// <summary>
        /// Copies a GET response body into the caller's stream, which is neither rewound nor closed
        /// here; a non-2xx status throws HttpRequestException before anything is written.
        /// </summary>
        public async Task DownloadFile(Uri requestUri, Stream targetStream, CancellationToken token)
        {
            if (!CheckUriValidity(requestUri))
            {
                throw new ArgumentException($"Invalid valnovan uri [{requestUri}]", nameof(requestUri));
            }

            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.AcceptLanguage.Add(
            new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.ToString()));

            var response = await HttpClient.SendAsync(request, token);
            response.EnsureSuccessStatusCode();

            await response.Content.CopyToAsync(targetStream);
        }

        private bool EnforceValnovanSigned(Uri requestUri)
        {
            return true;
        }

        /// <summary>
        /// Serializes the payload through serializeService and POSTs it as UTF-8 JSON, returning
        /// the raw response whatever its status; no token is accepted and send failures propagate.
        /// </summary>
        public async Task<HttpResponseMessage> PostJson<T>(Uri requestUri, T payload)
        {
            if (!CheckUriValidity(requestUri))
            {
                throw new ArgumentException($"Invalid valnovan uri [{requestUri}]", nameof(requestUri));
            }

            // reject the call if the supplied object is not serializable
            if (!payload.GetType().IsDefined(typeof(DataContractAttribute), false))
            {
                // The check uses the runtime type with inherit false, so the attribute must sit on
                // that exact class: a subclass of a [DataContract] type without its own attribute
                // is rejected, and a null payload throws NullReferenceException on GetType.
                var errorMessage = "Supplied object does not have the [DataContract] attribute and cannot be serialized";
                logger.Error(errorMessage);
                throw new ArgumentException(errorMessage, nameof(payload));
            }

            if (!EnforceValnovanSigned(requestUri))
            {
                throw new ArgumentException("Failed signature enforcement", "ValnovanSigned");
            }

            var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = new StringContent(serializeService.WriteObjectToString(payload), Encoding.UTF8, "application/json")
            };

            request.Headers.AcceptLanguage.Add(
            new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.ToString()));

            return await HttpClient.SendAsync(request);
        }

        /// <summary>
        /// Returns null instead of throwing for HttpRequestException on send, non-2xx statuses and
        /// unreadable bodies, so a null result does not say which step failed; other send
        /// exceptions such as cancellation still propagate.
        /// </summary>
        public async Task<T> GetJson<T>(
           Uri requestUri,
           CancellationToken? token = null) where T : class
        {
            if (!CheckUriValidity(requestUri))
            {
                throw new ArgumentException($"Invalid valnovan uri [{requestUri}]", nameof(requestUri));
            }

            var responseType = typeof(T);
            if (!responseType.IsDefined(typeof(DataContractAttribute), false))
            {
                var message = "Supplied type (" + responseType.FullName + ") does not have the [DataContract] attribute and cannot be deserialized";
                logger.Error(message);
                throw new ArgumentException(message, "Deserialization Type T");
            }

            var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            request.Headers.AcceptLanguage.Add(
                new StringWithQualityHeaderValue(System.Globalization.CultureInfo.CurrentCulture.ToString()));

            // Simple dictionary format reads a JSON object such as {"a": 1} into a Dictionary
            // rather than expecting an array of Key/Value pairs, which is the shape fields like
            // StatusObject.RemediationMessages take.
            var settings = new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            };

            var serializer = new DataContractJsonSerializer(typeof(T), settings);
            T result = null;

            if (!EnforceValnovanSigned(requestUri))
            {
                return result;
            }

            HttpResponseMessage response;

            try
            {
                response = await HttpClient.SendAsync(request, token ?? CancellationToken.None);
            }
            catch (HttpRequestException ex)
            {
                logger.Error("Error: request could not be completed", ex);
                return result;
            }

            try
            {
                // A non-2xx status throws HttpRequestException here, caught below so the method
                // returns null.
                response.EnsureSuccessStatusCode();
                var stream = await response.Content.ReadAsStreamAsync();

                // The serializer was built for typeof(T), so the cast yields the parsed object;
                // malformed JSON throws and is logged by the general catch, leaving result null.
                result = serializer.ReadObject(stream) as T;

                stream.Close();
            }
            catch (HttpRequestException ex)
            {
                logger.Error("Error: request returned a bad status code", ex);
            }
            catch (Exception ex)
            {
                logger.Error("Error encountered while processing HTTP Response", ex);
            }

            return result;
        }
    }
}
