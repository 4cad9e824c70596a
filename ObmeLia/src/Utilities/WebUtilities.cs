/*
 * Checks URIs against regex host allow lists, reduces URLs to scheme and host, and works out a
 * request's origin from its headers. Both allow-list checks share one routine that falls back to
 * the request-command list, and the origin lookup reuses the URL reduction when it falls back from
 * Origin to Referer.
 */
using ObmeLia.Configuration;
using ObmeLia.Extensions;
using ObmeLia.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common.Logging;
using Constants = ObmeLia.Configuration.Constants;

namespace ObmeLia.Utilities
{
    public static class WebUtilities
    {
        public static readonly IReadOnlyCollection<Regex> AllowedHosts;

        public static readonly IReadOnlyCollection<Regex> AllowedExternalHosts;

        /// <summary>
        /// Runs once before first use, fixing the default list consulted whenever a caller passes
        /// no list or an empty one.
        /// </summary>
        static WebUtilities()
        {
            AllowedHosts = Constants.UriAllowLists.RequestCommand;
        }

        public static bool IsValidValnovanUri(Uri uri, IReadOnlyCollection<Regex> validHosts = null)
        {
            // only allow https uris
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != "https")
            {
                return false;
            }

            // An empty list counts as no list, so IsValidExternalUri with an empty OpenURI list
            // ends up checking AllowedHosts.
            if (validHosts == null || validHosts.Count == 0)
            {
                validHosts = AllowedHosts;
            }

            var lowerHost = uri.Host.ToLower();
            // Success means Regex.Match found the pattern anywhere in the lowered host, so each
            // pattern's own anchors decide whether it must cover the whole host.
            return validHosts.Any(pattern => pattern.Match(lowerHost).Success);
        }

        public static bool IsValidExternalUri(Uri uri)
        {
            return IsValidValnovanUri(uri, Constants.UriAllowLists.OpenURI);
        }

        public static string GetBaseUriFromFullUri(string fullUri)
        {
            if (string.IsNullOrEmpty(fullUri))
            {
                return null;
            }

            try
            {
                var uri = new Uri(fullUri);
                return uri.Scheme + "://" + uri.Host;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task DownloadFile(IBaseHTTPClient client, Uri requestUri, string targetFile, System.Threading.CancellationToken token)
        {
            using (var stream = new System.IO.FileStream(targetFile, System.IO.FileMode.Create))
            {
                await client.DownloadFile(requestUri, stream, token);
            }
        }

        public static string GetEffectiveRequestOrigin(IHttpListenerRequest request, ILog logger = null)
        {
            var headers = request.Headers;
            if (headers == null)
            {
                logger?.Info("Http headers not present");
                return null;
            }

            var originHeader = headers.Get("Origin");

            // Only a null or empty Origin falls back to Referer; with no Referer either, the
            // Origin value is returned as read, null or empty.
            if (string.IsNullOrEmpty(originHeader))
            {
                var refererHeader = headers.Get("Referer");

                if (!string.IsNullOrEmpty(refererHeader))
                {
                    originHeader = GetBaseUriFromFullUri(refererHeader);

                    if (logger is not null)
                    {
                        logger.Info("Origin header was missing. Falling back to referer: " + originHeader);
                        logger.Debug("Raw referer: " + refererHeader);
                    }
                }
            }

            return originHeader;
        }
    }
}
