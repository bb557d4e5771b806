/*
 * Connects the plate-recognition engine to the service by wrapping an analytic container that the
 * adapter owns and releases when disposed. Every setting and check is read live from the
 * container's scheduler or the container itself, so the adapter keeps no copies of engine
 * settings. Launchers are made per camera, and all of them share this adapter's scheduler and one
 * region-of-interest collection. The nested classes wrap pixel buffers for the engine and forward
 * engine logging to the static service Log, keeping a per-source cache of active flags that stays
 * until it is explicitly cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    /// ILprAdapter contract implementation.
    /// </summary>
    internal sealed class LprAdapter : ILprAdapter
    {
        /// <summary>
        /// Owned by this adapter: Dispose(true) disposes it, so callers must not dispose it
        /// themselves while the adapter is still in use.
        /// </summary>
        private readonly IAnalyticContainer m_container;
        /// <summary>
        /// Set once the first dispose pass runs, so later calls to Dispose or the finalizer do
        /// nothing.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// A single instance is handed to every LauncherAdapter built by GetLauncher, so all
        /// cameras created from this adapter work against the same collection.
        /// </summary>
        private readonly RegionOfInterestCollection m_regionOfInterestCollection = new RegionOfInterestCollection();

        /// <summary>
        /// Return string representing parameters used for plate reflectivity (glare or plate).
        /// </summary>
        public string PlateReflectivity => m_container.LprScheduler.PlateReflectivity;

        /// <summary>
        /// Indicates if the analytics should be more susceptible to find similar strings.
        /// </summary>
        public bool SeverePlateSimilarity => m_container.LprScheduler.SeverePlateSimilarity;

        /// <summary>
        /// Containing equivalent character expression defined in ANSI specifications.
        /// </summary>
        public string[] AnsiOcrEquivalents => m_container.LprScheduler.AnsiOcrEquivalents;

        /// <summary>
        /// Use to toggle background subtraction for a camera.
        /// </summary>
        public bool BackgroundSubtraction
        {
            // Read straight from the scheduler each time, so the value reflects changes made
            // through any other holder of the same scheduler.
            get { return m_container.LprScheduler.BackgroundSubtraction; }
            // Writes to the scheduler rather than to this adapter, so the change applies wherever
            // that scheduler is used, not just to one camera.
            set { m_container.LprScheduler.BackgroundSubtraction = value; }
        }

        /// <summary>
        /// LPR Scheduler recommended result queue length.
        /// </summary>
        public int RecommendedResultQueueLength => m_container.LprScheduler.RecommendedResultQueueLength;

        /// <summary>
        /// Stores the container as given; it is used through every member afterwards.
        /// </summary>
        public LprAdapter(IAnalyticContainer container)
        {
            m_container = container;
        }

        /// <summary>
        /// Implementation of dispose pattern.
        /// </summary>
        public void Dispose()
        {
            // The managed pass runs first; suppressing finalization afterwards keeps the finalizer
            // from running a second dispose pass on this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A true flag means a call from Dispose and a false flag a call from the finalizer; the
        /// container is released only on the true path, because during finalization it may already
        /// have been finalized itself.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Makes repeated disposal a no-op: a second Dispose call finds the flag set and
            // returns.
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_container.Dispose();
                }

                // The flag is set on both paths, so after the finalizer runs a later managed
                // Dispose would also skip the container.
                m_disposed = true;
            }
        }

        /// <summary>
        /// Create a launcher for LPR events. Will properly communicate results to the unit.
        /// </summary>
        public ILauncherAdapter GetLauncher(int cameraId, string cameraName, ILprToContext lprToContext)
        {
            // Each call builds a new launcher: the container supplies the engine launcher for the
            // camera id and name, and this adapter adds its scheduler and the shared region
            // collection.
            return new LauncherAdapter(m_container.LprScheduler, m_container.GetLauncher(cameraId, cameraName), cameraId, cameraName, lprToContext, m_regionOfInterestCollection);
        }

        /// <summary>
        /// Implementation of interface ISimpleImage for passing images to LPR systems.
        /// </summary>
        public class SimpleImageAdapter : ISimpleImage
        {
            /// <summary>
            /// Parameterless constructor creating an empty image.
            /// </summary>
            public SimpleImageAdapter() : this(0, 0, new byte[0])
            {
            }

            /// <summary>
            /// Explicit constructor for the image adapter class.
            /// </summary>
            public SimpleImageAdapter(int width, int height, byte[] data)
            {
                // Needs at least one byte per pixel because the stride is set to the width; for
                // example, a 640 by 480 image needs 307200 bytes, while extra trailing bytes are
                // accepted. The empty constructor passes with 0 times 0 equal to 0 and a
                // zero-length array.
                if (data.Length < width * height)
                {
                    throw new Exception("Image data is too small.");
                }

                Width = width;
                Height = height;
                // Rows are treated as tightly packed, one byte per pixel with no padding, which is
                // why stride equals width here.
                Stride = width;
                Data = data;
            }

            /// <summary>
            /// Initializing constructor
            /// </summary>
            /// <param name="image"></param>
            public SimpleImageAdapter(RawImage image)
            {
                // Chooses the instance that supplies the pixels: a compressed input is
                // decompressed in a new RawImage built from it, and an uncompressed input is used
                // directly.
                RawImage actualImage;
                if (image.IsCompressed)
                {
                    // Decompression runs on this new instance rather than on the argument, so the
                    // caller's image is not decompressed by this call.
                    actualImage = new RawImage(image);
                    actualImage.Uncompress();
                }
                else
                {
                    actualImage = image;
                }

                // Unlike the byte-array constructor, this path makes no size check and takes the
                // stride from the image, so row padding in the source is kept.
                Width = actualImage.Width;
                Height = actualImage.Height;
                Data = actualImage.Data;
                Stride = actualImage.Stride;
            }

            /// <summary>
            /// Pixel width of the image
            /// </summary>
            public int Width { get; private set; }

            /// <summary>
            /// Pixel height of the image
            /// </summary>
            public int Height { get; private set; }

            /// <summary>
            /// Stride of the image
            /// </summary>
            public int Stride { get; private set; }

            /// <summary>
            /// Array of byte containing the pixels of the image formated in bitmap format.
            /// </summary>
            public byte[] Data { get; private set; }

            /// <summary>
            /// Source name
            /// </summary>
            public string Name { get; set; }
        }

        /// <summary>
        /// Implementation of interface ILog for lpr logging system.
        /// </summary>
        public class LprLog : ILog
        {
            /// <summary>
            /// Maps a source name to the active flag last fetched from Log; both methods that touch
            /// it lock on the dictionary itself.
            /// </summary>
            private readonly Dictionary<string, bool> m_sourceActives = new Dictionary<string, bool>();

            /// <summary>
            /// Logging of debug messages. This level is for debugging only, and is not recommended for end user.
            /// </summary>
            /// <param name="source">Designate the method or class associated with the message. LS7 = "Element-Method" for a method debug message, while internal debug message only
            /// display the Element portion.</param>
            /// <param name="message">Message to be logged. Make sure to precise the all message class and method to be easy to debug.</param>
            /// <param name="exception">To be used when there is an exception object underlaying the message.</param>
            public void LogDebug(string source, string message, Exception exception)
            {
                // Each of the logging methods forwards its arguments unchanged to the static Log
                // and adds no filtering of its own.
                Log.LogDebug(source, message, exception);
            }

            /// <summary>
            /// Logging of error messages. Use only when an important operation put the application in bad state.
            /// </summary>
            /// <param name="source">Designate the method or class associated with the message. LS7 = "Element-Method" for a method debug message, while internal debug message only
            /// display the Element portion.</param>
            /// <param name="message">Message to be logged. Make sure to precise the all message class and method to be easy to debug.</param>
            /// <param name="exception">To be used when there is an exception object underlaying the message.</param>
            public void LogError(string source, string message, Exception exception)
            {
                Log.LogError(source, message, exception);
            }

            /// <summary>
            /// Logging of informative messages. This is used to inform the end user, during regular production works.
            /// </summary>
            /// <param name="source">Designate the method or class associated with the message. LS7 = "Element-Method" for a method debug message, while internal debug message only
            /// display the Element portion.</param>
            /// <param name="message">Message to be logged. No need to precise class and method, user do not have to be made aware of inner workings.</param>
            public void LogInformation(string source, string message)
            {
                Log.LogInformation(source, message);
            }

            /// <summary>
            /// Logging of performance messages. This is to be used by developers to monitor execution time and determine any bottleneck.
            /// NOT TO BE USED BY END USER.
            /// </summary>
            /// <param name="source">Designate the method or class associated with the message. LS7 = "Element-Method" for a method debug message, while internal debug message only
            /// display the Element portion.</param>
            /// <param name="message">Message to be logged. Make sure to precise the all message class and method to be easy to debug.</param>
            public void LogPerformance(string source, string message)
            {
                Log.LogPerformance(source, message);
            }

            /// <summary>
            /// Logging of warning messages. This is to be used for specific cases where action can be made, but the end user should be aware of.
            /// </summary>
            /// <param name="source">Designate the method or class associated with the message. LS7 = "Element-Method" for a method debug message, while internal debug message only
            /// display the Element portion.</param>
            /// <param name="message">Message to be logged. Make sure to precise the all message class and method to be easy to debug.</param>
            /// <param name="exception">To be used when there is an exception object underlaying the message.</param>
            public void LogWarning(string source, string message, Exception exception)
            {
                Log.LogWarning(source, message, exception);
            }

            /// <summary>
            /// Registers a new source if it does not already exist.
            /// If a part of the source already exist they are replaced, otherwise they are added.
            /// </summary>
            /// <param name="sourceName">The full name of the source. Can be in the form 'Element' or 'Element-Method'</param>
            /// <param name="isActive">should be by default.</param>
            public void RegisterSourceIfNecessary(string sourceName, bool isActive)
            {
                // Registration goes straight to Log and does not update the local cache, so an
                // answer cached earlier for this source stays in use until ForgetActiveSources is
                // called.
                Log.RegisterSourceIfNecessary(sourceName, isActive);
            }

            /// <summary>
            /// By using a buffer, we shall cache for source activation during an iteration.
            /// </summary>
            /// <param name="source"></param>
            /// <returns></returns>
            public bool IsSourceActive(string source)
            {
                // Only the first lookup of a given source name asks Log; later lookups are
                // answered from the dictionary until it is cleared.
                bool sourceActive;
                // The lookup and the insert run under one lock, so two threads asking about a new
                // source cannot both add it, which would make Add throw on the duplicate key.
                lock (m_sourceActives)
                {
                    if (!m_sourceActives.TryGetValue(source, out sourceActive))
                    {
                        // Fetch it from the logging service and store it
                        sourceActive = Log.IsSourceActive(source);
                        m_sourceActives.Add(source, sourceActive);
                    }
                }
                // Returned after the lock is released; the value is a local bool, so later changes
                // to the dictionary do not affect it.
                return sourceActive;
            }

            /// <summary>
            /// Clear print source buffer.
            /// Call shall be issued when logging configuration is changed from client.
            /// </summary>
            public void ForgetActiveSources()
            {
                lock (m_sourceActives)
                {
                    // After clearing, the next IsSourceActive call for each source queries Log
                    // again and picks up the new configuration.
                    m_sourceActives.Clear();
                }
            }
        }

        /// <summary>
        /// Common exception, raised when point of polygone are invalid.
        /// </summary>
        public class PolygonException : ApplicationException
        {
            /// <summary>
            /// Constructor method
            /// </summary>
            /// <param name="pMessage">Message to be logged on exception creation.</param>
            public PolygonException(string pMessage) : base(pMessage)
            {
            }
        }

        /// <summary>
        /// Check the current ROI is valid for the LPR Config Scope
        /// </summary>
        /// <param name="imageWidth"></param>
        /// <param name="imageHeight"></param>
        /// <param name="roiCoordinates"></param>
        /// <returns></returns>
        public bool IsRegionOfInterestValid(int imageWidth, int imageHeight, IEnumerable<Point> roiCoordinates)
        {
            // The check is done entirely by the scheduler; the adapter adds no checks on the size
            // or the point list.
            return m_container.LprScheduler.IsRegionOfInterestValid(imageWidth, imageHeight, roiCoordinates);
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization; the
        /// false pass sets the flag and leaves the container alone.
        /// </summary>
        ~LprAdapter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Check if the LPR Scheduler is multi lane for this config scope is true based on the GlobalData and the overrides
        /// </summary>
        /// <param name="configScope">The client camera config scope value,it only takes two inputs: Plate and Glare.</param>
        /// <returns>True if it's a multi-lane environment</returns>
        public bool IsMultiLaneSupportedForConfig(string configScope)
        {
            // Unlike the other checks, this one asks the container rather than its scheduler.
            return m_container.IsMultiLaneSupportedForConfig(configScope);
        }
    }
}
