using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Quanevik;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;
using EvoInterfaceControl.Utilities;
using Lantedor.CameraExposureUtilities;
using Math = System.Math;

namespace EvoInterfaceControl
{
    internal class TimebaseController : IPcbVersionProvider
    {
        private const uint ENABLE_TIMEBASE_DIV_ADDR = 0x00000000; // [offset: 7] [31:25] = div [24] = enTrignot [16] = trigsel [0] = enable data

        private const uint VERSION_ADDR = 0x00000004;

        private const uint TIME_NOW_ADDR = 0x00000008;   // [offset: 13] [31:0] = time now [ro]

        private const uint DELAY_1_ADDR = 0x0000000C;   // [offset: 15] [31:0] = delay
        private const uint DURATION_1_ADDR = 0x00000010;   // [offset: 16] [31:0] = duration
        private const uint DELAY_2_ADDR = 0x00000014;   // [offset: 17] [31:0] = delay
        private const uint DURATION_2_ADDR = 0x00000018;   // [offset: 18] [31:0] = duration

        private const uint GATE_DIV_ADDR = 0x00000044;   // [offset: 21] [31:0] = gate_div

        private const uint TIMEBASE_CONTROLLER_ZONE_BASE = 0x000B0000;

        public const double TIMEBASE = 2; // 2 usec per cycle

        public const double CLOCK_FREQ = 62.5;

        private const double FPS_FREQ = 30; // Hz

        private const uint FPS_PERIOD = (uint) (1000000.0 / FPS_FREQ); // usec

        private const uint TIMEBASE_DIV = 124;

        private const uint POLARITY_DELAY_1 = (0x00000001 << 16);
        private const uint ENABLE_DELAY_1 = (0x00000001 << 17);

        private const uint POLARITY_DELAY_2 = (0x00000001 << 18);
        private const uint ENABLE_DELAY_2 = (0x00000001 << 19);

        private const uint ENABLE_FLASH_1 = (0x00000001 << 20);
        private const uint ENABLE_FLASH_2 = (0x00000001 << 21);

        private const int DEFAULT_CTX_DURATION = 200;

        private const uint NO_FLASH_PERIOD = 10;

        private const uint SEC_DIV = 499999;

        private const int APTINA_SYNCHRO_NB_RETRIES = 10;

        private const double SYNCHRO_LOW_ERROR_US = 500;

        private const double SYNCHRO_HIGH_ERROR_US = 1500;

        private uint m_enableValue;

        private readonly object m_lock = new object();

        private readonly FpgaMemoryZoneAccess m_fpgaMemoryAccess;

        private readonly TimeSpan m_maxLprFlashDuration =
            TimeSpanUtilities.FromMicroseconds( 600 ); // our default value

        private readonly GpioAccess m_gpioAccess;

        private uint m_currentContextFlashDurationMicroseconds;

        private static bool s_hasContextCamera;

        public static Version LprPcbVersion { get; private set; }

        public static Version CtxPcbVersion { get; private set; }

        public static bool WrongCtxConnected { get; private set; }

        public static bool WrongLprConnected { get; private set; }

        public static bool InfoIsValid { get; private set; }

        public static bool PowerOn = true;

        public event Action PcbVersionFound;

        public TimebaseController( IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess, bool hasContextCamera )
        {
            m_fpgaMemoryAccess = new FpgaMemoryZoneAccess( fpgaMemoryAccess, TIMEBASE_CONTROLLER_ZONE_BASE );
            m_gpioAccess = gpioAccess;
            s_hasContextCamera = hasContextCamera;

            InfoIsValid = false;

            Init();
        }

        public uint GetFpgaRuntime()
        {
            var fpgaCycle = Read( TIME_NOW_ADDR );
            return fpgaCycle * (uint) TIMEBASE; // (usec)
        }

        public void SetCtxFlash( bool enable, uint durationMicroseconds )
        {
            AssertPresenceOfContextCamera();

            // Flash of CTX camera is using FLASH2 channel (falld sharp edge 2..3 ms after )
            // base on bench test we see that latency depend from the length of the pulse
            lock ( m_lock )
            {
                if ( CurrentContextFlashEnabled() == enable && m_currentContextFlashDurationMicroseconds == durationMicroseconds )
                {
                    return;
                }

                m_currentContextFlashDurationMicroseconds = durationMicroseconds;
            }

            if ( enable )
            {
                Write( DURATION_2_ADDR, (uint) ( m_currentContextFlashDurationMicroseconds / 2 ) ); // Enable Flash_2 on CTX
                ModifyEnable( POLARITY_DELAY_2 | ENABLE_DELAY_2 | ENABLE_FLASH_1, 0 );
            }
            else
            {
                ModifyEnable( 0, ENABLE_FLASH_1 ); //Use Flash_1 (rising edge) in the sequencer here instead of Flash_2 (falling edge) to also improve latency when turning on and off LED
            }
        }

        private bool CurrentContextFlashEnabled()
        {
            return ( m_enableValue & ENABLE_FLASH_1 ) != 0;
        }

        public void PowerControl( uint powerStatus )
        {
            if ( powerStatus == 1 ) // Power ON
            {
                if ( PowerOn ) // already power on. Should not be possible.
                {
                    throw new Exception( "Power on requested without doing a power off first!" );
                }

                if ( s_hasContextCamera )
                {
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S1_PWR_EN[0], 0 );   // Enable 3.3V to S1.
                    SleepUtilities.Sleep( 10 );
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S1_PWR_EN[1] | GpioAccess.GPIO0_S2_PWR_EN[0], 0 ); // Enable 1.8V to S1 and enable 3.3V to S2.
                    // 1.8V on CTX must be pre-charged if the 1.8V is ramping up later than the power up.
                    SleepUtilities.Sleep( 10 );
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S2_PWR_EN[1], 0 );                      // Enable 1.8V to S2.
                    SleepUtilities.Sleep( 10 );
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S1_PWR_EN[2] | GpioAccess.GPIO0_S2_PWR_EN[2], 0 );   // Enable 1.2V to S1 and S2.
                    SleepUtilities.Sleep( 10 );
                }
                else
                {
                    // Context disabled, just power LPR
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S2_PWR_EN[0], 0 );                                              // Enable 3.3V to S2.
                    SleepUtilities.Sleep( 10 );
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S2_PWR_EN[1], 0 ); // Enable 1.8V to S2.
                    SleepUtilities.Sleep( 10 );
                    m_gpioAccess.Modify( GpioAccess.GPIO0, GpioAccess.GPIO0_S2_PWR_EN[2], 0 );                                              // Enable 1.2V to S2.
                    SleepUtilities.Sleep( 10 );
                }
                m_gpioAccess.Modify( GpioAccess.GPIO0_DIR, 0x00000000, GpioAccess.GPIO0_TP_18[0] | GpioAccess.GPIO0_TP_18[1] ); // 6Z shutdown trigger

                // At this stage, all camera were (hopefully) reset A NEW DRIVER_RESET IS REQUIRED !
                PowerOn = true;
            }
            else
            {
                m_gpioAccess.Write( GpioAccess.GPIO0, 0x00300000 );
                PowerOn = false;
            }
        }

        public void Stop()
        {
            InfoIsValid = false;

            PowerOff();
        }

        #region Aptina Synchro

        public static void SynchronizeAptinas( LprCameraChannel lprCameraChannel, ContextCameraChannel contextCameraChannel )
        {
            AssertPresenceOfContextCamera();

            var res = false;
            var delayBeforeResynchroActivationMs = TimeSpan.FromMilliseconds( 1 );
            var timeOffsetMicroseconds = TimeSpanUtilities.FromMillisecondsAccurate( 2 );
            var expectedDeltaUs = timeOffsetMicroseconds.TotalMilliseconds * 1000;

            for( var nbTry = 0; nbTry < APTINA_SYNCHRO_NB_RETRIES && !res; nbTry++ )
            {
                lprCameraChannel.PrepareToSync( delayBeforeResynchroActivationMs + timeOffsetMicroseconds );
                contextCameraChannel.PrepareToSync( delayBeforeResynchroActivationMs );

                var i2CStartupSuccess = StartBothI2Cs();

                if( i2CStartupSuccess == false )
                {
                    // This is a bit heavy-handed as the I2C may have loaded into one channel
                    // But at least this should leave the system in a working sync state.
                    contextCameraChannel.FinishSync();
                    lprCameraChannel.FinishSync();
                }

                SleepUtilities.Sleep( 66 ); // 2ms sync + 1ms delay + 3 frame period @ 20 fps

                var max = FpgaMonitoring.GetExposureDeltaTus( out var lprCapture, out var ctxCapture );

                if( max >= expectedDeltaUs - SYNCHRO_LOW_ERROR_US &&
                    max <= expectedDeltaUs + SYNCHRO_HIGH_ERROR_US )
                {
                    Log.LogInformation( string.Format( "Cameras syncronized ( dT= {0} us).", max ) );
                    res = true;
                }
                else if( nbTry < APTINA_SYNCHRO_NB_RETRIES - 1 )
                {
                    Log.LogInformation( string.Format( "Camera syncronization failed ( dT= {0} us). Retry {1} of {2}.", max, nbTry, APTINA_SYNCHRO_NB_RETRIES ) );
                }
                else
                {
                    Log.LogError( string.Format( "Camera syncronization failed ( dT= {0} us). Too many retries. Aborting. System may not be stable", max ) );
                }
            }
        }

        #endregion

        public IReadOnlyList<SequencerCommand> GetSequencerCommandsToControlLprFlash( TimeSpan exposureTime, double flashFraction, bool enforceMaxFlashDuration, int delay )
        {
            if( flashFraction < 0 || flashFraction > 1 )
            {
                throw new Exception( "Out of range exception" );
            }

            var flashDuration = TimeSpanUtilities.MultiplyBy( exposureTime, flashFraction );

            if( enforceMaxFlashDuration && flashDuration > m_maxLprFlashDuration )
            {
                flashDuration = m_maxLprFlashDuration;
            }

            // Hardware can only do 0 to 95% exposure. Check FpgaMonitoring.cs calculations.
            // Set flash delay to zero if no flash, flash delay cannot be zero in hardware!
            // Note: recent testing indicate that there is no visible effect of the delay value applied to the APTINA flash rendevous.
            // The flash sets in no matter what (used to look wrong in DIAG app).
            // Because of this I am happy to keep the previous logic (if flash == 0, then delay == 0).
            TimeSpan delayDuration;
            if( flashDuration > TimeSpan.Zero )
            {
                delayDuration = exposureTime - flashDuration;
            }
            else
            {
                delayDuration = TimeSpan.Zero;
            }

            var delayCycles = DurationToClockCycles( delayDuration );
            var flashCycles = DurationToClockCycles( flashDuration );

            return new[]
            {
                new SequencerCommand( SequencerCommandType.FpgaBar0, (byte) delay, m_fpgaMemoryAccess.FullAddress( DELAY_1_ADDR ), delayCycles ),     // Setting delay
                new SequencerCommand( SequencerCommandType.FpgaBar0, (byte) delay, m_fpgaMemoryAccess.FullAddress( DURATION_1_ADDR ), flashCycles )      // Setting duration
            };
        }

        private static void AssertPresenceOfContextCamera()
        {
            if( !s_hasContextCamera )
            {
                throw new Exception( "Unsupported: no CTX camera." );
            }
        }

        private static uint DurationToClockCycles( TimeSpan duration )
        {
            return (uint) ( duration.TotalMilliseconds * 1000 * CLOCK_FREQ );
        }

        private void Init()
        {
            m_gpioAccess.Modify( GpioAccess.GPIO0, 0, 0x00400000 ); // Power off SFP

            // -- Reset all camera syncs
            InfoIsValid = false;
            PowerControl( 0 );
            SleepUtilities.Sleep( 500 );
            PowerControl( 1 );

            // -- Get the PCB version
            SleepUtilities.Sleep( 100 );
            var dllMinVersionPush = FpgaMonitoring.GetFpgaPcbVersion( false );

            LprPcbVersion = m_gpioAccess.GetLprPcbVersion();
            Log.LogInformation( string.Format( "Lpr PCB version: {0:D} , PCB Assy: {1:D}", LprPcbVersion.Major, LprPcbVersion.Minor ) );

            if( s_hasContextCamera )
            {
                CtxPcbVersion = m_gpioAccess.GetCtxPcbVersion();
                Log.LogInformation( string.Format( "Ctx PCB version: {0:D} , PCB Assy: {1:D}", CtxPcbVersion.Major, CtxPcbVersion.Minor ) );
            }
            else
            {
                CtxPcbVersion = new Version();
            }

            WrongCtxConnected = s_hasContextCamera && m_gpioAccess.IsWrongCtxConnected();
            WrongLprConnected = m_gpioAccess.IsWrongLprConnected();

            InfoIsValid = true;
            PcbVersionFound?.Invoke();

            if( WrongLprConnected || WrongCtxConnected )
            {
                if( dllMinVersionPush != new Version( "3.7" ) ) // OK if we are doing a camera update! i.e. dll version < 3.7
                {
                    Log.LogError( string.Format( "Wrong camera connected in connector: LPR:{0}, CTX: {1}. Power off immediately and fix the issue", WrongLprConnected, WrongCtxConnected ) );
                    throw ( new Exception( $"[Init] Wrong camera connected in connector: LPR:{WrongLprConnected}, CTX: {WrongCtxConnected}. " +
                                           "Power off immediately and fix the issue" ) );
                }
            }

            // -- Set the timebase cycle
            var v = Read( VERSION_ADDR );
            if( v != 0x01010000 )
            {
                Log.LogWarning( string.Format( "Unexpected TimeBaseController version: {0:X}", v ) );
            }

            Write( DELAY_2_ADDR, NO_FLASH_PERIOD ); //Set dummy value to something to kickstart the sequencer. Empty delay was causing issues to Sequencer for some reason.
            Write( DURATION_2_ADDR, 100 ); //Dummy value for something to kickstart the sequencer.
            Write( DELAY_1_ADDR, 0 ); // The rising edge of FLASH1 pulse (Clock cycles)
            Write( DURATION_1_ADDR, DurationToClockCycles( m_maxLprFlashDuration ) ); //Duration of FLASH1 pulse (Clock cycles) - Hardware flash controls the LED finally. This duration controls only how long the APTINA flash pin is set to HIGH.

            m_enableValue = TIMEBASE_DIV | POLARITY_DELAY_1 | ENABLE_DELAY_1 | POLARITY_DELAY_2 | ENABLE_DELAY_2 | ENABLE_FLASH_2;

            Write( ENABLE_TIMEBASE_DIV_ADDR, m_enableValue );
            //to start the timebase is just resetting the counter
            Write( TIME_NOW_ADDR, 0 ); // Syncro counter

            Write( GATE_DIV_ADDR, SEC_DIV );

            //Validate the time base is ok!
            var fpgaDiff = Read( TIME_NOW_ADDR );

            if( fpgaDiff == 0 )
            {
                Log.LogWarning( "Time measurement in TimeBaseController did not change" );
            }
        }

        private static bool StartBothI2Cs()
        {
            AssertPresenceOfContextCamera();

            var success = false;
            try
            {
                using( var driver = new DriverAdapter() )
                {
                    //powers_ctx_port, lpr_port - wants only ctx...! don't woory it _will_ work for both when we want to.
                    //The return value is flaky, so don't really trust it.
                    success = driver.StartI2C( s_hasContextCamera );
                }
            }
            catch( Exception ex )
            {
                Log.LogWarning( "[StartBothI2Cs] Driver failed to start I2Cs", ex );
            }

            return success;
        }

        private void PowerOff()
        {
            PowerControl( 0 );
        }

        private void ModifyEnable( uint setBits, uint clrBits )
        {
            lock( m_lock )
            {
                m_enableValue |= setBits;
                m_enableValue &= ~clrBits;
            }

            Write( ENABLE_TIMEBASE_DIV_ADDR, m_enableValue );
        }

        private uint Read( uint address )
        {
            return m_fpgaMemoryAccess.Read( address );
        }

        private void Write( uint address, uint value )
        {
            m_fpgaMemoryAccess.Write( address, value );
        }
    }
}
