using System;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Abstract base class for coordinating plate reads based on a configured reading mode
    /// Provides basic services and an abstract interface
    /// </summary>
    abstract class PlateReadCoordinator : IDisposable
    {
        private readonly ReadModeConfiguration m_configuration;
        /// <summary>
        /// Occurs when current Sharp.Engine Plate read status changes
        /// </summary>
        internal event EventHandler<PlateReadActiveChangedEventArgs> PlateReadActiveChanged;
        /// <summary>
        /// Occurs when a plate read is triggered
        /// </summary>
        internal event EventHandler<PlateReadTriggeredEventArgs> PlateReadTriggered;

        /// <summary>
        /// Gets whether plate reads are activated or not
        /// </summary>
        /// <remarks>This is an abstract property.</remarks>
        public abstract bool PlateReadActive { get; }

        /// <summary>
        /// Initializes an instance based on a given configuration
        /// </summary>
        /// <param name="configuration">new configuration. Only reading mode configuration is used</param>
    	protected PlateReadCoordinator(ReadModeConfiguration configuration)
    	{
    		m_configuration = configuration;
    	}

        /// <summary>
        /// Disposes object resources
        /// </summary>
        public void Dispose()
        {
            // Place cleanup code in Dispose(bool)
            Dispose(true);
        }

        protected bool Disposed;

        /// <summary>
        /// This class is disposed by the Dispose() method implemented in the base class.
        /// Derived class can dispose managed resources by overriding this method and should call the base class Dispose()
        /// to dispose base class managed resources. 
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }

        /// <summary>
        /// Raise the PlateReadActiveChanged event indicating a new plate read state
        /// </summary>
        /// <param name="plateReadActivate">new plate read state</param>
        protected void OnPlateReadActiveChanged(bool plateReadActivate)
        {
            var handler = PlateReadActiveChanged;
            if (handler != null)
            {
                handler(this, new PlateReadActiveChangedEventArgs(plateReadActivate));
            }
        }

        /// <summary>
        /// Raise the PlateReadTriggered event indicating a triggered plate read
        /// </summary>
        /// <param name="ea">event arguments for plate read trigger</param>
        protected void OnPlateReadTriggered(PlateReadTriggeredEventArgs ea)
        {
            var handler = PlateReadTriggered;
            if (handler != null)
            {
                handler(this, ea);
            }
        }

        /// <summary>
        /// Triggers a single read on a LPR camera.
        /// </summary>
        /// <param name="lprCameraName">name of the camera to be triggered</param>
        /// <remarks>This method must be overriden by a concrete subclass.</remarks>
        public virtual void TriggerSingleRead(string lprCameraName)
        {
            var logMessage =
                $"Triggering reads is not supported when Sharp reading mode is '{m_configuration.ReadingMode}'";
            Logger.Log.LogInformation("Plate Reader", logMessage);
            throw new NotSupportedException(logMessage);
        }
    }
}
