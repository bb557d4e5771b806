/*
 * Simulates the LPR and context cameras by replaying images from SimulationSimpleImages on a
 * timer. Start creates an AccurateTimer whose period comes from the simulation frame rate. Each
 * tick raises the LPR image event, then the context image event when context is in use, and then
 * advances to the next image. The exposure indices set through the public setters choose which
 * image variant each tick reads, and MoveIris keeps the simulated iris positions within the step
 * range. CreateCamera passes this imager to the simulation camera adapters it builds.
 */
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using System;
using System.Drawing;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader.Imagers
{
    internal class SimulationCamerasImager : IImager
    {
        private readonly SimulationSimpleImages m_simulationImages;
        private AccurateTimer m_accurateTimer;

        public Size ContextImageSize => m_simulationImages.GetContextImageSize();
        public Size LprImageSize => m_simulationImages.GetLprImageSize();

        public event Camera.NewImageDelegate NewImageHandlerContext;
        public event Camera.NewImageDelegate NewImageHandlerLpr;

        /// <summary>
        /// Iris positions run from 0 to NbIrisSteps - 1, that is 0 to 55, and both positions start
        /// at the top end.
        /// </summary>
        public const int NbIrisSteps = 56;

        private int m_irisPositionContext = 55;
        private int m_irisPositionLpr = 55;
        private int m_exposureIndexContext;
        private int m_exposureIndexLpr;
        /// <summary>
        /// Counts the ticks currently inside OnTimerTick; it is changed only through Interlocked,
        /// so overlapping timer callbacks see a consistent value.
        /// </summary>
        private int m_inTimerEntryCount;

        /// <summary>
        /// Create camera responsible for acquiring simulated simple images.
        /// </summary>
        public SimulationCamerasImager()
        {
            m_simulationImages = new SimulationSimpleImages();
        }

        public void Dispose()
        {
            Dispose( true );
        }

        private void Dispose( bool isDisposing )
        {
            if ( isDisposing )
            {
                // The timer exists only after Start, hence the null check; it is stopped before
                // the image source is disposed.
                m_accurateTimer?.Stop();

                m_simulationImages.Dispose();
            }
        }

        private void OnTimerTick( object sender, EventArgs eventArgs )
        {
            var entryCount = Interlocked.Increment( ref m_inTimerEntryCount );

            try
            {
                // If a previous tick is still running, the count reaches 2 or more and this tick
                // is dropped without emitting images; the finally block still decrements, so the
                // count returns to zero.
                if ( entryCount > 1 )
                {
                    // Lost frame - we should not get into this situation normally
                    return;
                }

                // The current exposure index picks the image variant. LPR is raised before
                // context, and GoNext runs only after both, so the two events in one tick come
                // from the same image position.
                NewImageHandlerLpr?.Invoke( m_simulationImages.GetCurrentImageLpr( m_exposureIndexLpr ) );

                if ( m_simulationImages.UseContext )
                {
                    NewImageHandlerContext?.Invoke( m_simulationImages.GetCurrentImageContext( m_exposureIndexContext ) );
                }

                m_simulationImages.GoNext();
            }
            finally
            {
                Interlocked.Decrement( ref m_inTimerEntryCount );
            }
        }

        public Camera CreateCamera( CameraSetting cameraSetting )
        {
            ICameraChannelAdapter channelAdapter;
            switch ( cameraSetting.CameraType )
            {
                case CameraType.SimulatorHd:
                    // SimulatorHd becomes the LPR camera and SimulatorSd the context camera; both
                    // adapters receive this imager.
                    channelAdapter = new SimulationCameraLpr( this );
                    break;

                case CameraType.SimulatorSd:
                    channelAdapter = new SimulationCameraContext( this );
                    break;
                default:
                    throw new Exception( $"Cannot create camera of type {cameraSetting.CameraType} with this imager." );
            }

            return new Camera( cameraSetting, channelAdapter );
        }


        public void SetExposureIndexContext( int exposureIndex )
        {
            m_exposureIndexContext = exposureIndex;
        }

        public void MoveIrisContext( double relativeFraction )
        {
            MoveIris( relativeFraction, ref m_irisPositionContext );
        }

        /// <summary>
        /// Converts a fraction of full travel to steps: 0.2 * 56 = 11.2 rounds to 11. A nonzero
        /// fraction too small to round to a step, such as 0.005 (0.28 steps), still moves one step
        /// in its direction, and exactly 0 does nothing.
        /// </summary>
        public static void MoveIris( double relativeFraction, ref int irisPosition )
        {
            //From relative to number of steps
            int currentStep = ( int )Math.Round( relativeFraction * NbIrisSteps );
            //Regardless of adjust up or down, consider minimum one step if fraction is not zero
            currentStep = currentStep == 0
                ? ( relativeFraction > 0
                    ? 1
                    : ( relativeFraction < 0 )
                        ? -1
                        : currentStep )
                : currentStep;

            //Simulate movement as real
            if ( currentStep > 0 )
            {
                // Upper clamp: from 50, a move of 11 would give 61, so the position becomes 55; a
                // move ending exactly on 55 also takes the else branch and lands on 55.
                if ( irisPosition + currentStep < NbIrisSteps - 1 )
                {
                    irisPosition += currentStep;
                }
                else
                {
                    irisPosition = NbIrisSteps - 1;
                }
            }
            else if ( currentStep < 0 )
            {
                // Lower clamp: from 3, a move of -5 would give -2, so the position becomes 0.
                if ( irisPosition + currentStep > 0 )
                {
                    irisPosition += currentStep;
                }
                else
                {
                    irisPosition = 0;
                }
            }
        }

        public void SetExposureIndexLpr( int exposureIndex )
        {
            m_exposureIndexLpr = exposureIndex;
        }

        public void MoveIrisLpr( double relativeFraction )
        {
            MoveIris( relativeFraction, ref m_irisPositionLpr );
        }

        public void Start()
        {
            // Calling Start again after the timer exists does nothing.
            if ( m_accurateTimer != null )
            {
                return;
            }

            var framePeriod = TimeSpan.FromSeconds( 1.0 / m_simulationImages.Fps );
            // For example, 25 fps gives a 40 ms period; the cast truncates, so 30 fps (33.3 ms)
            // becomes 33 ms.
            m_accurateTimer = new AccurateTimer( ( int )framePeriod.TotalMilliseconds );
            m_accurateTimer.OnTimerTick += OnTimerTick;
        }
    }
}
