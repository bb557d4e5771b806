/*
 * Presents the EVO hardware's LPR camera and optional context camera as one imager, and passes on
 * the input pin states carried by each LPR image. The constructor turns the camera settings into
 * start parameters, lets CameraChannelFactory allocate the imager and its channels, and then
 * subscribes to new LPR images. CreateCamera wraps those channels in adapters for Camera objects.
 * Start begins acquisition, and Dispose detaches the image handler before stopping and disposing
 * the underlying imager.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using System;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.Imagers
{
    /// <summary>
    /// Abstracts the collection of cameras within an EVO, presenting its cameras besides the other imagers.
    /// </summary>
    internal class QuaneVikImager : IImager, IInputPinStateProvider
    {
        /// <summary>
        /// Implements EvoInterfaceControl.ILog to redirect the messages to the Lantedor Logger
        /// </summary>
        public class LogAdapter : ILog
        {
            /// <summary>
            /// Each ILog member forwards its arguments unchanged to the member of the same name on
            /// the static Log, so messages from the EVO library end up in the application's log.
            /// </summary>
            public void LogDebug( string source, string message, Exception exception )
            {
                Log.LogDebug( source, message, exception );
            }

            public void LogError( string source, string message, Exception exception )
            {
                Log.LogError( source, message, exception );
            }

            public void LogInformation( string source, string message )
            {
                Log.LogInformation( source, message );
            }

            public void LogPerformance( string source, string message )
            {
                Log.LogPerformance( source, message );
            }

            public void LogWarning( string source, string message, Exception exception )
            {
                Log.LogWarning( source, message, exception );
            }

            public void RegisterSourceIfNecessary( string sourceName, bool isActive )
            {
                Log.RegisterSourceIfNecessary( sourceName, isActive );
            }

            /// <summary>
            /// Always throws instead of answering, so any caller that asks through this adapter
            /// whether a source is active fails; the message gives latency as the reason.
            /// </summary>
            public bool IsSourceActive( string source )
            {
                throw new Exception( "Do not use this function because it can cause a lot of latency." );
            }
        }

        private readonly ISharpEvoImager m_sharpEvoImager;
        private readonly IContextCameraChannel m_contextCameraChannel;
        private readonly ILprCameraChannel m_lprCameraChannel;

        /// <summary>
        /// Raised once per received LPR image, with that image's stamp and its input pin states;
        /// the invocation is null-checked, so having no subscribers is allowed.
        /// </summary>
        public event Action<ImageStamp, bool[]> InputPinStatesMeasured;
        
        /// <summary>
        /// Constructor. 
        /// This class gathers the LPR camera and the context camera (if there's a context camera) together.
        /// </summary>
        /// <param name="settingCameras">Cameras setup information</param>
        /// <param name="contextSensorType">Sensor type of the context camera</param>
        public QuaneVikImager( CameraSetting[] settingCameras, SensorType contextSensorType )
        {
            // The context channel is requested only when at least one setting has the Context
            // purpose; a ContextLpr setting does not count here.
            var useContextCamera = settingCameras.Any( s => s.Purpose == QualaZo.Common.Objects.PlateReader.Interface.CameraPurposeType.Context );

            ContextCameraChannelStartParameters contextParameters;
            if ( useContextCamera )
            {
                // NearInfrared maps to the Ar0134 sensor, and every other context sensor type maps
                // to Ar0135Color.
                var sensor = contextSensorType == SensorType.NearInfrared ? ContextCameraChannelStartParameters.SensorType.Ar0134 : ContextCameraChannelStartParameters.SensorType.Ar0135Color;
                CameraSetting contextSetting = settingCameras.FirstOrDefault( s => s.Purpose == QualaZo.Common.Objects.PlateReader.Interface.CameraPurposeType.Context );
                var contextLens = contextSetting.Lens;
                CameraLensInfo contextLensInfo = new CameraLensInfo( contextLens );

                // The iris minimum fraction and the relative aperture table come from the context
                // setting's lens, and the frame rate comes from the same setting.
                contextParameters = new ContextCameraChannelStartParameters( contextLensInfo.IrisMinFraction, contextLensInfo.RelativeApertureTable )
                {
                    Sensor = sensor,
                    FrameRate = contextSetting.FrameRate,
                };
            }
            else
            {
                // Null parameters tell the factory that no context channel is wanted, and they
                // also relax the allocation check below so that it does not require one.
                contextParameters = null;
            }

            // The LPR channel uses the first setting whose purpose is Lpr or ContextLpr, so a
            // combined ContextLpr setting drives the LPR channel.
            CameraSetting setting = settingCameras.FirstOrDefault( s => s.Purpose == QualaZo.Common.Objects.PlateReader.Interface.CameraPurposeType.Lpr ||
                                                                        s.Purpose == QualaZo.Common.Objects.PlateReader.Interface.CameraPurposeType.ContextLpr );
            
            var lens = setting.Lens;
            CameraLensInfo lensInfo = new CameraLensInfo( lens );
            
            var lprParameters = new LprCameraChannelStartParameters( lensInfo.IrisMinFraction, lensInfo.RelativeApertureTable )
            {
                FrameRate = setting.FrameRate
            };

            // Assigns all three readonly fields through out parameters; the LogAdapter routes the
            // EVO library's own logging into the application log.
            CameraChannelFactory.Create( lprParameters, contextParameters, new LogAdapter(), out m_sharpEvoImager, out m_lprCameraChannel, out m_contextCameraChannel );

            // Fails construction if the imager or the LPR channel is missing, or if a context
            // channel was requested but not returned.
            if ( m_sharpEvoImager == null || m_lprCameraChannel == null || ( contextParameters != null && m_contextCameraChannel == null ) )
            {
                throw new Exception( "Allocation failed." );
            }

            // Subscribed only after the allocation check, so a failed construction leaves no
            // handler attached.
            m_lprCameraChannel.NewLprImageReceived += OnNewLprImageReceived;
        }

        public void Dispose()
        {
            Dispose( true );
        }

        /// <summary>
        /// Only the disposing path does any work; the handler is detached first, so no image event
        /// is forwarded while the imager is stopping.
        /// </summary>
        private void Dispose( bool isDisposing )
        {
            if ( isDisposing )
            {
                if ( m_lprCameraChannel != null )
                {
                    m_lprCameraChannel.NewLprImageReceived -= OnNewLprImageReceived;
                }

                if ( m_sharpEvoImager != null )
                {
                    // Blocks the calling thread until the asynchronous stop finishes, so the
                    // imager is disposed only after it has stopped.
                    m_sharpEvoImager.StopAsync().Wait();
                    m_sharpEvoImager.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a camera with a given setting on EVO hardware
        /// </summary>
        /// <param name="cameraSetting">Setting of the camera to create</param>
        /// <returns>The created camera</returns>
        /// <exception cref="Exception">The camera type is not handled by this imager.</exception>
        public Camera CreateCamera( CameraSetting cameraSetting )
        {
            ICameraChannelAdapter channelAdapter;

            // QuaneVikLpr and QuaneVikContext each get an adapter around the matching channel
            // allocated in the constructor; any other type throws.
            switch ( cameraSetting.CameraType )
            {
                case CameraType.QuaneVikLpr:
                    channelAdapter = new EvoLprChannelAdapter( m_lprCameraChannel );
                    break;


                case CameraType.QuaneVikContext:
                    channelAdapter = new EvoContextChannelAdapter( m_contextCameraChannel );
                    break;

                default:
                    throw new Exception( $"Cannot create camera of type {cameraSetting.CameraType} with this imager." );
            }

            return new Camera( cameraSetting, channelAdapter );

        }

        public void Start()
        {
            // Starts the underlying EVO imager; cameras and InputPinStatesMeasured subscribers can
            // be set up beforehand, because the constructor already allocated the channels.
            m_sharpEvoImager.Start();
        }

        private void OnNewLprImageReceived( byte[] dataBytes, ILprImageMetaData metadata )
        {
            // The image bytes are ignored; only a stamp built from the metadata and the metadata's
            // input pin state array are passed on, the array being handed over as is.
            InputPinStatesMeasured?.Invoke( EvoChannelAdapter.CreateStamp( metadata ), metadata.InputPinStates );
        }
    }
}
