/*
 * Serves a browser-based updater over HTTP. Static page assets (HTML, icon, images, CSS, fonts and
 * scripts) are read from resources embedded in the executing assembly. Any failure on those
 * routes, including a missing resource, becomes a 404 response instead of an exception. The other
 * routes log the call, then either hand the work to the injected workflow or return values built
 * from configuration, files on disk and Program.PortalUrl. If they fail, they log the error and
 * rethrow it. The start and resume routes queue their work on the thread pool and return at once,
 * so the update's progress is read back later through the lastevents and state routes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Http;
using Autofac.Integration.WebApi;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.WebUpdater.DataContracts;
using Lantedor.WebUpdater.DataContracts.Events;
using Lantedor.WebUpdater.Services;
using Lantedor.WebUpdater.Workflows;
using EventInfo = Lantedor.WebUpdater.DataContracts.Events.EventInfo;

namespace Lantedor.WebUpdater.Controllers
{
    /// <summary>
    /// Web API creates a new controller for each request, so this class keeps no state of its own.
    /// Anything that must last between calls, such as update progress and events, has to live in
    /// the injected workflow.
    /// </summary>
    [AutofacControllerConfiguration]
    public class WebUpdateController : ApiController
    {
        #region Public Methods

        /// <summary>
        ///     The number of bytes per chunk transferred to the browser.
        /// </summary>
        public static int DefaultBufferSize = 256 * 1024;

        public WebUpdateController(IWebUpdaterWorkflow webUpdaterWorkflow)
        {
            m_webUpdaterWorkflow = webUpdaterWorkflow;
        }

        [Route("exit")]
        public void Exit()
        {
            try
            {
                // Hands true to the workflow's ExitOnCompletion. The HTTP call returns as soon as
                // that call returns, and any failure is logged and rethrown so Web API reports it
                // to the browser.
                Logger.Instance.WriteInfo(TraceSourceType.WebUpdaterRest, "[Contract] Exit.");

                m_webUpdaterWorkflow.ExitOnCompletion(true);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "Exit threw an exception: " + ex);
                throw;
            }
        }

        [Route("")]
        public HttpResponseMessage GetMainPage()
        {
            // The status starts at 200, and the catch below lowers it to 404. Whatever goes wrong
            // while loading the page ends in that 404 rather than reaching Web API's error
            // handling.
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lantedor.WebUpdater.Web.Main.html"))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // The text is decoded and then re-encoded, so the body sent is UTF-8
                            // whatever encoding the embedded file used.
                            string text = reader.ReadToEnd();

                            //we need to recreate a Memory stream to avoid Object is disposed exception
                            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text));

                            // DefaultBufferSize is 256 * 1024 = 262,144 bytes. It sets how much
                            // StreamContent reads from the memory stream at a time while writing
                            // the body.
                            result.Content = new StreamContent(memoryStream, DefaultBufferSize);
                            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                            return result;
                        }
                    }

                    // Only reached when the resource is missing. It is thrown just so that the
                    // catch below turns it into a 404, the same as any other failure.
                    throw new InvalidOperationException(string.Format("Missing {0} embedded resource.", "Lantedor.WebUpdater.Web.Main.html"));
                }
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
                return result;
            }
        }

        [Route("favicon.ico")]
        public HttpResponseMessage GetIcon()
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                // Unlike the text routes, the resource stream is handed straight to StreamContent
                // without a using block. It stays open until the response content is disposed, and
                // the icon bytes are sent unchanged.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lantedor.WebUpdater.Web.favicon.ico");
                if (stream == null)
                {
                    // A missing icon returns 404 directly. The catch only covers errors raised
                    // while building the content.
                    result.StatusCode = HttpStatusCode.NotFound;
                    return result;
                }

                result.Content = new StreamContent(stream, DefaultBufferSize);
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/x-icon");
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
            }

            return result;
        }

        [Route("image/{id}")]
        public HttpResponseMessage GetImageFile(string id)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                // Ids that already start with the resource namespace pass through unchanged, and
                // all others get it prefixed. For example, both image/logo.png and
                // image/Lantedor.WebUpdater.Web.logo.png load Lantedor.WebUpdater.Web.logo.png. A
                // file in a subfolder is asked for with dots, as in image/icons.logo.png.
                if (!id.StartsWith("Lantedor.WebUpdater.Web"))
                {
                    // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                    id = "Lantedor.WebUpdater.Web." + id;
                }

                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(id);

                if (stream != null)
                {
                    // No buffer size is passed here, so StreamContent uses its own default rather
                    // than DefaultBufferSize. The stream is left open and closes along with the
                    // response content.
                    result.Content = new StreamContent(stream);
                    // Every image is labelled image/png, whatever its extension.
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    return result;
                }

                throw new InvalidOperationException(string.Format("Missing {0} embedded resource.", id));
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
                return result;
            }
        }

        [Route("css/{id}")]
        public HttpResponseMessage GetStyleFile(string id)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                // Same prefixing rule as the image route. GetManifestResourceStream matches names
                // case-sensitively, so the id must use the same casing as the embedded name.
                if (!id.StartsWith("Lantedor.WebUpdater.Web"))
                {
                    // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                    id = "Lantedor.WebUpdater.Web." + id;
                }

                // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            // The CSS is re-encoded as UTF-8 in the same way as the main page. The
                            // script route repeats this pattern and differs only in its content
                            // type.
                            string text = reader.ReadToEnd();

                            //we need to recreate a Memory stream to avoid Object is disposed exception
                            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text));

                            result.Content = new StreamContent(memoryStream, DefaultBufferSize);
                            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/css");
                            return result;
                        }
                    }

                    throw new InvalidOperationException(string.Format("Missing {0} embedded resource.", id));
                }
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
                return result;
            }
        }

        [Route("fonts/{id}")]
        public HttpResponseMessage GetFontFile(string id)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                if (!id.StartsWith("Lantedor.WebUpdater.Web"))
                {
                    // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                    id = "Lantedor.WebUpdater.Web." + id;
                }

                // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
                {
                    if (stream != null)
                    {
                        // Fonts are copied as raw bytes instead of going through a StreamReader.
                        // Decoding binary data as text and encoding it again would change the
                        // bytes.
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            stream.CopyTo(memStream);
                            byte[] resAsArray = memStream.ToArray();

                            //We can't reuse the opened stream since we exited the using()
                            //We would receive a "cannot assign already disposed object error"
                            result.Content = new StreamContent(new MemoryStream(resAsArray), DefaultBufferSize);
                            // The same generic binary type is sent for every font, whatever its
                            // format.
                            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            return result;
                        }
                    }

                    throw new InvalidOperationException(string.Format("Missing {0} embedded resource.", id));
                }
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
                return result;
            }
        }

        [Route("script/{id}")]
        public HttpResponseMessage GetFile(string id)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            try
            {
                if (!id.StartsWith("Lantedor.WebUpdater.Web"))
                {
                    // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                    id = "Lantedor.WebUpdater.Web." + id;
                }

                // GetManifestResourceStream requires {default namespace}.{folders}.{filename}.{extension}
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
                {
                    if (stream != null)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string text = reader.ReadToEnd();

                            //we need to recreate a Memory stream to avoid Object is disposed exception
                            MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text));

                            result.Content = new StreamContent(memoryStream, DefaultBufferSize);
                            // A missing script, like a missing stylesheet or font, is reported as
                            // 404, not as a server error.
                            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/javascript");
                            return result;
                        }
                    }

                    throw new InvalidOperationException(string.Format("Missing {0} embedded resource.", id));
                }
            }
            catch (Exception)
            {
                result.StatusCode = HttpStatusCode.NotFound;
                return result;
            }
        }

        [Route("addevent")]
        public void AddEvent(EventInfo eventInfo)
        {
            try
            {
                // String concatenation calls EventInfo.ToString, so the debug line shows the
                // timestamp, id, progress counts, remaining time, text, result and completion
                // flag. A null body logs only the prefix.
                Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, "[Contract] AddEvent received: " + eventInfo);

                m_webUpdaterWorkflow.AddEvent(eventInfo);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetLastEvents threw an exception: " + ex);
                throw;
            }
        }

        [Route("availableupdates")]
        public List<UpdateInfo> GetAvailableUpdates()
        {
            // Logged before the try, so the call is recorded even when finding the updates fails.
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdaterRest, "[Contract] GetAvailableUpdates.");

            try
            {
                var updateFinder = new ApplicationUpdaterFinder();
                // The list always holds four entries, one per application type, in this fixed
                // order. Entries without a version stay in the list, so the reader must tell found
                // updates from missing ones by their Version, not by the list's length.
                var availableUpdates = new List<UpdateInfo>
                {
                    updateFinder.FindApplicationUpdate(UpdaterServiceConfiguration.DataPath, ApplicationType.UpdaterService),
                    updateFinder.FindApplicationUpdate(UpdaterServiceConfiguration.DataPath, ApplicationType.HostWindows),
                    updateFinder.FindApplicationUpdate(UpdaterServiceConfiguration.DataPath, ApplicationType.PlateManager),
                    updateFinder.FindApplicationUpdate(UpdaterServiceConfiguration.DataPath, ApplicationType.FixedInstaller)
                };

                int nbAvailableUpdates = 0;
                var messageLoggers = new StringBuilder();
                foreach (UpdateInfo available in availableUpdates)
                {
                    // Each line has the form Application=Version<tab>(valid or invalid). For
                    // example, an entry with no version logs "PlateManager=<tab>(invalid)".
                    messageLoggers.AppendLine(string.Format("{0}={1}\t({2})",
                        available.Application,
                        available.Version,
                        available.IsValid() ? "valid" : "invalid"));

                    if (available.IsValid())
                    {
                        ++nbAvailableUpdates;
                    }
                }

                Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, string.Concat("[Contract] GetAvailableUpdates returned: ", Environment.NewLine, messageLoggers));

                // If two of the four entries are valid, the info line reads "There are 2 available
                // update". If none are, only a warning is logged, and the four invalid entries are
                // still returned.
                if (nbAvailableUpdates > 0)
                {
                    Logger.Instance.WriteInfo(TraceSourceType.WebUpdaterRest, string.Format("There are {0} available update", nbAvailableUpdates));
                }
                else
                {
                    Logger.Instance.WriteWarning(TraceSourceType.WebUpdaterRest, "There are no update available. Package may not be complete.");
                }

                return availableUpdates;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetAvailableUpdates threw an exception: " + ex);
                throw;
            }
        }

        [Route("lastevents")]
        public List<EventInfo> GetLastEvents()
        {
            try
            {
                // The list from the workflow is returned as it is. This method neither filters it
                // nor clears it.
                List<EventInfo> events = m_webUpdaterWorkflow.GetEvents();
                if (events.Any())
                {
                    //Log only if there are new events that should be send
                    var allEvents = new StringBuilder();
                    foreach (var eventInfo in events)
                    {
                        allEvents.AppendLine(eventInfo.ToString());
                    }

                    Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, string.Concat("[Contract] GetLastEvents returned: ", Environment.NewLine, allEvents));
                }

                return events;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetLastEvents threw an exception: " + ex);
                throw;
            }
        }

        [Route("portalUrl")]
        public Uri GetPortalUrl()
        {
            try
            {
                // The URL comes from the static Program.PortalUrl and not from the workflow.
                Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, "[Contract] GetPortalUrl returned: " + Program.PortalUrl);
                return Program.PortalUrl;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetPortalUrl threw an exception: " + ex);
                throw;
            }
        }

        [Route("warningBeforeSharp")]
        public string GetWarningBeforeSharp()
        {
            try
            {
                // The plate reader the deployer installs beside the updater service (D:\QualaZo\PlateReader).
                string installationPath = UpdaterServiceConfiguration.InstallationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The trim above matters. GetDirectoryName of X:\Apps\Updater\ returns
                // X:\Apps\Updater itself, but for the trimmed X:\Apps\Updater it returns X:\Apps.
                // The executable is therefore looked up in a sibling PlateReader folder:
                // X:\Apps\PlateReader\Sharp.PlateReader.exe.
                string fileName = Path.Combine(Path.GetDirectoryName(installationPath), "PlateReader", "Sharp.PlateReader.exe");

                // GetVersionInfo throws FileNotFoundException when the executable is absent, and
                // that is logged and rethrown. FileVersion is null when the file has no version
                // resource.
                return FileVersionInfo.GetVersionInfo(fileName).FileVersion;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetWarningBefore threw an exception: " + ex);
                throw;
            }
        }

        [Route("state")]
        public State GetUpdateState()
        {
            try
            {
                Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, "[Contract] GetUpdateState returned: " + m_webUpdaterWorkflow.State);
                return m_webUpdaterWorkflow.State;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "GetUpdateState threw an exception: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Ping is to tell the backend that the user is still connected and it will reset an inactivity timer if
        /// something wrong is happening. After some time, if a ping has not been sent, the WebUpdater will shutdown.
        /// </summary>
        [Route("ping")]
        public void Ping()
        {
            try
            {
                Logger.Instance.WriteDebug(TraceSourceType.WebUpdaterRest, "[Contract] Ping tells the client is still alive");

                // The call only forwards to the workflow, and any timer handling happens there.
                m_webUpdaterWorkflow.Ping();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "Ping threw an exception: " + ex);
                throw;
            }
        }

        [Route("start")]
        public void StartUpdate([FromBody] string host)
        {
            // The host comes from the raw request body. It is logged and passed on to the workflow
            // unchanged.
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdaterRest, "[Contract] StartUpdate with host: " + host);

            // The try only covers queueing the work item. Exceptions thrown by the workflow's
            // StartUpdate happen later on a pool thread, so they are neither caught nor logged
            // here, and by then the HTTP call has already returned success.
            try
            {
                //Make sure the request is done in a thread pool thread to release ressources
                //used by the http context and avoid deadlock when closing the web updater
                //later on.
                ThreadPool.QueueUserWorkItem(_ => { m_webUpdaterWorkflow.StartUpdate(host); });
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "StartUpdate threw an exception: " + ex);
                throw;
            }
        }

        [Route("resume")]
        public void ResumeUpdate()
        {
            Logger.Instance.WriteInfo(TraceSourceType.WebUpdaterRest, "[Contract] ResumeUpdate.");

            // As with start, the route returns as soon as the work is queued, before ResumeUpdate
            // runs. Its errors do not reach this catch.
            try
            {
                //Make sure the request is done in a thread pool thread to release ressources
                //used by the http context and avoid deadlock when closing the web updater
                //later on.
                ThreadPool.QueueUserWorkItem(_ => { m_webUpdaterWorkflow.ResumeUpdate(); });
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError(TraceSourceType.WebUpdaterRest, "ResumeUpdate threw an exception: " + ex);
                throw;
            }
        }

        #endregion Public Methods

        #region Private Fields

        /// <summary>
        /// The only dependency, set once by the constructor. Every control route delegates to it.
        /// </summary>
        private readonly IWebUpdaterWorkflow m_webUpdaterWorkflow;

        #endregion Private Fields
    }
}
