using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Class used to watch Portal.
    /// </summary>
    public class PortalHelper
    {
        internal const string LoggerSource = "Sharp HAL";
        internal const String LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// Url of the Lantedor Portal service.
        /// </summary>
        internal const string UlrPortal = @"http://localhost/";

        private readonly int m_httpTimeout;
        private static bool s_isFirstQuery = true;
        private static bool s_islocalHost = false;

        /// <summary>
        /// Constructor of the Portal Helper class.
        /// </summary>
        /// <param name="httpTimeout">Timeout used by the http query module when querying Portal. Can be adjusted for slower machine.</param>
        public PortalHelper(Int32 httpTimeout)
        {
            m_httpTimeout = httpTimeout;

            // accept valid certificates, and the certificate of a local server while querying it
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                var request = sender as HttpWebRequest;
                return s_islocalHost && request != null && request.RequestUri.IsLoopback;
            };
        }

        /// <summary>
        /// Checks if Lantedor Portal is running.
        /// </summary>
        /// <param name="status">Current status of Portal (OK, not resopnding, Exception Http).</param>
        /// <param name="requestTime">The time took by the request. The longer the max request time period has passed, the lower the certainty of the response.</param>
        /// <returns>True if Portal Running, false if not running.</returns>
        public Boolean IsPortalRunning(out Status status, out int requestTime)
        {
            Boolean isPortalRunning = false;

            // Get Portal http code
            // Time the reqest
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            HttpStatusCode httpCode = GetHttpStatusCode(UlrPortal, out status);
            stopWatch.Stop();

            requestTime = Convert.ToInt32(stopWatch.ElapsedMilliseconds);

            if (httpCode >= HttpStatusCode.OK && httpCode < HttpStatusCode.Ambiguous)
            {
                isPortalRunning = true;
            }
            else
            {
                Log.LogDebug(LoggerVerboseSource, "[IsPortalRunning] Portal WebRequest is responding with HttpStatus: " + httpCode);
            }
            return isPortalRunning;
        }

        /// <summary>
        /// Gets the HTTP status code for a URL after an HTTP request.
        /// </summary>
        /// <remarks>The certificate of a local server is accepted.</remarks>
        /// <param name="url">URL on which to make the HTTP request.</param>
        /// <param name="status">Status of the result of the request (OK, Not responding, Exception).</param>
        /// <returns>The HTTP status code, or RequestTimeout if the request fails (OK on the first query).</returns>
        public HttpStatusCode GetHttpStatusCode(string url, out Status status)
        {
            HttpStatusCode httpStatusCode = HttpStatusCode.RequestTimeout;
            status = Status.NotResponsive;

            try
            {
                s_islocalHost = url.Contains("localhost");

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Timeout = m_httpTimeout;

                using (var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    httpStatusCode = httpWebResponse.StatusCode;
                    status = Status.Valid;
                }
            }
            catch (WebException wEx)
            {
                using (wEx.Response)
                {
                    var errorResponse = wEx.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        httpStatusCode = errorResponse.StatusCode;
                        status = Status.Valid;
                    }
                }

                if (!s_isFirstQuery)
                {
                    Log.LogDebug(LoggerVerboseSource, "[GetHttpStatusCode] Problem (WebException) quering Portal: " + wEx);
                }
            }
            catch (Exception ex)
            {
                if (!s_isFirstQuery)
                {
                    Log.LogWarning(LoggerSource, "[GetHttpStatusCode] Problem quering Portal: " + ex, ex);
                }
            }
            finally
            {
                s_islocalHost = false;
            }

            if (s_isFirstQuery)
            {
                // If this is the first query, indicate that the status is not known and reset the status code
                status = Status.NotKnown;
                httpStatusCode = HttpStatusCode.OK;
                s_isFirstQuery = false;
            }

            return httpStatusCode;
        }
    }
}
