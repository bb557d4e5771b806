/*
 * Serves downloadable resources: certificate bytes, a diagnostics archive, a settings archive and
 * the embedded favicon. It also offers a static helper that formats the assembly file version.
 * Certificates come from the injected certificate manager as byte arrays wrapped in memory
 * streams. Each zip route follows the same order: delete any left-over temp file, write a fresh
 * archive through a write stream that is closed, reopen the file for reading, then stream it back.
 * The zip responses carry no-cache headers and an Is-Full header with "True" or "False" from the
 * generator's result. Most failures become 404, so callers cannot tell a missing resource from an
 * error.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using QualaZo.Common.Utilities.Files;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Sharp.Hal.Emulator;
using Sharp.Interfaces;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    public class ResourcesController : ApiController
    {
        /// <summary>
        /// Source of all certificate bytes; used only by the two certificate routes.
        /// </summary>
        private readonly ICertificateManager m_certificateManager;

        /// <summary>
        /// 1024 * 256 = 262,144 bytes; the stream-copy buffer size for every response built here,
        /// and as a public static field it applies to all later responses.
        /// </summary>
        public static int DefaultBufferSize = 1024 * 256;

        public ResourcesController(ICertificateManager certificateManager)
        {
            m_certificateManager = certificateManager;
        }

        /// <summary>
        /// Get the generated unit certificate
        /// </summary>
        [AllowAnonymous]
        [Route("portal/generatedcertificate.cer")]
        public HttpResponseMessage GetGeneratedCertificate()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // The whole certificate is loaded into memory before being wrapped in a
                // MemoryStream for streaming.
                byte[] buffer = m_certificateManager.GetCertificateContent(CertificateType.Generated, true);

                response.Content = new StreamContent(new MemoryStream(buffer), DefaultBufferSize);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            catch (Exception)
            {
                // Any exception, whatever its cause, becomes a 404 with no body.
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Get certificate by thumbprint
        /// </summary>
        [AllowAnonymous]
        [Route("portal/certificate.cer")]
        public HttpResponseMessage GetGeneratedCertificate(string thumbprint)
        {
            // This check runs before the try, so an empty or null thumbprint raises an exception
            // that Web API reports as an error response instead of taking the 404 path below.
            if(string.IsNullOrEmpty(thumbprint))
            {
                throw new ArgumentNullException("Thumbprint cannot be null");
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // Looks the certificate up by the thumbprint supplied in the query string.
                var buffer = m_certificateManager.GetCertificateContent(thumbprint);

                response.Content = new StreamContent(new MemoryStream(buffer), DefaultBufferSize);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            catch (Exception)
            {
                // As with the generated certificate, any failure is reported as 404.
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            return response;
        }

        [Route("portal/Diagnostics.zip")]
        public HttpResponseMessage GetDiagnosticZip(bool includeBigFiles = true)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // Every diagnostics request reuses this single temp path.
                string zipFilename = HardwareAbstractionFactory.Current.Files.DiagnosticZipTempPath;

                // Removes a file left by an earlier request, so the archive written next does not
                // start from stale content.
                if (File.Exists(zipFilename))
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Deleting left-over file: {0}", zipFilename);
                    File.Delete(zipFilename);
                }

                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Creating file stream for {0}", zipFilename);
                bool isfull;
                // The using block closes the write stream before the file is reopened for reading
                // below, so the full archive is on disk when it is streamed.
                using (var writeStream = FileStreamWithFlush.CreateForWriteNew(zipFilename))
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Generating diagnostics zip file");
                    // includeBigFiles comes from the query string and defaults to true; the
                    // returned flag feeds the Is-Full header.
                    isfull = DiagnosticZip.GenerateDiagnosticZipFile(writeStream, includeBigFiles);
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "GenerateDiagnosticZipFile result =  {0}", isfull);
                }

                // StreamContent takes this stream and disposes it when the response content is
                // disposed.
                var readStream = FileStreamWithFlush.CreateForRead(zipFilename);
                // Places the read position at the first byte so the whole archive is sent.
                readStream.Seek(0, SeekOrigin.Begin);

                response.Content = new StreamContent(readStream, DefaultBufferSize);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                //no cache to ensure a fresh diagnostic version is produced every time
                response.Headers.CacheControl = new CacheControlHeaderValue() {NoCache = true, MustRevalidate = true};
                response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));

                //Add custom response header telling whether the zip is full
                response.Content.Headers.Add("Is-Full", isfull.ToString());
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Generating diagnostics zip file failed: {0}", ex);
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            return response;
        }

        [Route("portal/Settings.zip")]
        public HttpResponseMessage GetSettingsZip(bool includeBigFiles = true)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                // Derives a separate file from the diagnostics temp path, so the two zip routes
                // never share a file; for example, "diag.zip" becomes "diag.settings.zip".
                string zipFilename = Path.ChangeExtension(HardwareAbstractionFactory.Current.Files.DiagnosticZipTempPath, ".settings.zip");

                if (File.Exists(zipFilename))
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Deleting left-over file: {0}", zipFilename);
                    File.Delete(zipFilename);
                }

                Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Creating file stream for {0}", zipFilename);
                bool isfull;
                // Same write-then-close order as the diagnostics route, so the archive is complete
                // before the read stream below opens it.
                using (var writeStream = FileStreamWithFlush.CreateForWriteNew(zipFilename))
                {
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "Generating settings zip file");
                    isfull = SettingsZip.GenerateSettingsZipFile(writeStream);
                    Logger.Current.TraceEvent(TraceEventType.Verbose, 0, "GenerateSettingsZipFile result =  {0}", isfull);
                }

                // Ownership passes to the StreamContent built below, just as in the diagnostics
                // route.
                var readStream = FileStreamWithFlush.CreateForRead(zipFilename);
                readStream.Seek(0, SeekOrigin.Begin);

                response.Content = new StreamContent(readStream, DefaultBufferSize);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");


                //no cache to ensure a fresh settings version is produced every time
                response.Headers.CacheControl = new CacheControlHeaderValue() { NoCache = true, MustRevalidate = true };
                response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));

                //Add custom response header telling whether the zip is full
                response.Content.Headers.Add("Is-Full", isfull.ToString());
            }
            catch (Exception ex)
            {
                // Failures are logged with the exception and reported as 404.
                Logger.Current.TraceEvent(TraceEventType.Error, 0, "Generating settings zip file failed: {0}", ex);
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            return response;
        }

        [AllowAnonymous]
        [Route("portal/favicon.ico")]
        public HttpResponseMessage GetIcon()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null when no resource has this name, and the
                // check below turns that case into a 404.
                Stream stream = assembly.GetManifestResourceStream("Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Resources.QualaZoLogoWhite.ico");

                if(stream == null)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    return response;
                }

                // The StreamContent owns the resource stream from here and disposes it when the
                // content is disposed.
                response.Content = new StreamContent(stream, DefaultBufferSize);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/x-icon");
            }
            catch (Exception)
            {
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Returns the assembly file version
        /// </summary>
        /// <returns>The Assembly version</returns>
        public static string GetAssemblyFileVersion()
        {
            // Reads the file-version resource of the assembly file on disk, not its
            // AssemblyVersion.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return string.Format(@"{0}.{1}.{2}.{3}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart,
                fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
        }
    }
}
