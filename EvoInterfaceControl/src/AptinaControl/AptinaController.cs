/*
 * Drives the CMOS image sensor and its FPGA receiver. It switches sensor power and reset through
 * GPIO pins and reads and writes sensor registers over an I2C sequencer mapped into FPGA memory.
 * PowerControl(1) starts the I2C sequencer and identifies the chip, and ReadTemperatureCelcius
 * later picks its formula from the identified chip. Init loads the full register configuration,
 * and either LvdsTuning overload then sweeps TimingTable for a HISPI timing the receiver accepts.
 * Exposure and gain requests become a coarse line count plus an analog/digital gain split, written
 * as one batch; PrepareToSync stages a register write that FinishSync releases.
 */
using EvoInterfaceControl.ContextControl;
using Lantedor.CameraExposureUtilities;
using System;
using System.Collections.Generic;

namespace EvoInterfaceControl.AptinaControl
{
  /// <summary>
  /// Serves as the ICmosVersionProvider through CmosVersion and the CmosVersionFound event, which
  /// PowerControl sets and raises.
  /// </summary>
  internal class AptinaController : ICmosVersionProvider
  {
    private const int DefaultWidth = 1280;
    /// <summary>
    /// Height also caps the coarse integration line count in ComputeExposureTimeRegisterValue, so
    /// no exposure can span more than 960 lines.
    /// </summary>
    private const int DefaultHeight = 960;

    /// <summary>
    /// These are compared against ChipVersionReg reads; ChipVersion stays at ChipVersionUnknown (0)
    /// until PowerControl identifies the chip.
    /// </summary>
    public const ushort ChipVersionUnknown = 0;
    public const ushort ChipVersionAr0134 = 0x2406;
    public const ushort ChipVersionAr0135 = 0x0754;

    //HispiTiming values (from AR0134 A mean mode)
    private static readonly ushort[] TimingTable = { 0x01FF, 0x01B6, 0x016D, 0x0124, 0x00DB, 0x0092, 0x0049, 0x0000,
                                                     0x1000, 0x2000, 0x3000, 0x4000, 0x5000, 0x6000, 0x7000 };
    /// <summary>
    /// These are indices into the 15-entry TimingTable (0 to 14), not register values; LvdsTuning
    /// falls back to index 4 and then index 11 when its sweep fails.
    /// </summary>
    private const int DefaultHispiTiming = 0x4;
    private const int DefaultHispiTiming2 = 0xB;

    // From Hispi mean mode
#pragma warning disable SA1310 // Field names should not contain underscore
    public static readonly TimeSpan LineTime = TimeSpanUtilities.FromMicroseconds(18.69);
#pragma warning restore SA1310 // Field names should not contain underscore

    // Gain for Lantedor is in decibels in the audio signals way
    private const double DigitalGainStep = 1 / 32d; //0.03125;
    /// <summary>
    /// Digital gain codes count in 1/32 steps, so codes 1 to 255 cover 1/32 to 255/32 = 7.96875.
    /// </summary>
    private const double MinDigitalGain = 1 / 32d; //0.03125;
    private const double MaxDigitalGain = 8 - (1 / 32d); //7.96875;
    private const int MinimumLineCountForExposure = 1;
    /// <summary>
    /// Worked bound: MaxGainStatic is 7.96875 × 8 = 63.75, the top digital factor times the top
    /// analog factor chosen in ComputeGainFactors.
    /// </summary>
    public static Gain MinGainStatic { get { return Gain.FromDecibels(-0.5); } }
    public static Gain MaxGainStatic { get { return Gain.FromFactor(MaxDigitalGain * 8); } }
    /// <summary>
    /// 950.4 × 18.69 µs ≈ 17.76 ms, which rounds to 950 lines and so stays inside the 960-line
    /// Height check.
    /// </summary>
    public static TimeSpan MaxExposureTimeStatic { get { return LineTime.MultiplyBy(950.4); } }
    /// <summary>
    /// 1.01 × 18.69 µs ≈ 18.88 µs, which rounds to 1 line, the MinimumLineCountForExposure.
    /// </summary>
    public static TimeSpan MinExposureTimeStatic { get { return LineTime.MultiplyBy(1.01); } }

    /// <summary>
    /// The sequencer is shared: m_aptinaRegisterAccess sends every sensor register read and write
    /// through it, and PowerControl(1) initializes it before the first read.
    /// </summary>
    private readonly I2CControllerSequencer m_i2CControllerSequencer;
    private readonly AptinaRegisterAccess m_aptinaRegisterAccess;
    private readonly AptinaReceiverFpga m_aptinaReceiverFpga;
    private readonly GpioAccess m_gpioAccess;
    /// <summary>
    /// Both pins are bit masks within GPIO0, passed as set or clear masks to GpioAccess.Modify.
    /// </summary>
    private readonly uint m_gpioEnablePin;
    private readonly uint m_gpioSensorResetPin;

    /// <summary>
    /// Information about the versions of the imager sensor chip.
    /// It can be read from the chip thanks to I2C registers.
    /// </summary>
    public string CmosVersion { get; private set; }

    /// <summary>
    /// Set only by a successful PowerControl(1); powering off does not clear it.
    /// </summary>
    public ushort ChipVersion { get; private set; }

    /// <summary>
    /// The number of footer lines as reported by the chip.
    /// </summary>
    public int FooterHeight { get { return 2; } }

    /// <summary>
    /// The number of header lines as reported by the chip.
    /// </summary>
    public int HeaderHeight { get { return 2; } }

    /// <summary>
    /// The height of the image in pixel.
    /// </summary>
    public int Height { get { return DefaultHeight; } }

    /// <summary>
    /// Gets the minimum acceptable gain that the camera can be set to.
    /// </summary>
    public Gain MinGain { get { return MinGainStatic; } }

    /// <summary>
    /// Gets the maximum acceptable gain that the camera can be set to.
    /// </summary>
    public Gain MaxGain { get { return MaxGainStatic; } }

    /// <summary>
    /// Gets the maximum exposure time that the camera can accept.
    /// </summary>
    public TimeSpan MaxExposureTime { get { return MaxExposureTimeStatic; } }

    /// <summary>
    /// Gets the minimum exposure time that the camera can accept.
    /// </summary>
    public TimeSpan MinExposureTime { get { return MinExposureTimeStatic; } }

    /// <summary>
    /// Gets the amount of time it takes to perform the transfer of the
    /// captured image from the camera to the image processor.
    /// </summary>
    public TimeSpan ReadoutTime { get { return TimeSpanUtilities.FromMillisecondsAccurate(18); } }

    /// <summary>
    /// Gets a value indicating whether the camera needs to be synchronized.
    /// </summary>
    public bool RequiresSynchronization { get { return true; } }

    /// <summary>
    /// Returns the same register access object the controller uses, so writes made through it
    /// bypass m_testPattern tracking.
    /// </summary>
    public ISensorRegisterAccess SensorRegisterAccess
    {
      get { return m_aptinaRegisterAccess; }
    }

    /// <inheritdoc/>
    public event Action<String> CmosVersionFound;

    protected const AptinaRegisterAddresses HiddenTagAddress = AptinaRegisterAddresses.TEST_DATA_RED;
    protected const int BitToIndicateThatTagIsHiddenInRegister = 0x0800;

    /// <summary>
    /// Base value that ComputeDigitalTestRegisterValue ORs the analog gain bits into.
    /// </summary>
    private const ushort DigitalTestValueExceptGain = 0x0080;

    /// <summary>
    /// Records only values set through the TestPattern property; Init and the four-colour
    /// SetTestPattern overload write TEST_PATTERN_MODE without updating it.
    /// </summary>
    private TestPattern m_testPattern;

    /// <summary>
    /// Gets or sets the test pattern used to visualize the imager.
    /// </summary>
    public TestPattern TestPattern
    {
      get { return m_testPattern; }

      set
      {
        // Because of that, assigning the value already stored writes nothing, even if Init or the
        // colour overload has since changed the hardware.
        if (m_testPattern == value)
        {
          return;
        }

        // The field is updated before the write, so an undefined enum value makes SetTestPattern
        // throw after the field has already changed.
        m_testPattern = value;
        SetTestPattern(value);
      }
    }

    /// <summary>
    /// Gets the width of the image in pixel.
    /// </summary>
    public int Width { get { return DefaultWidth; } }

    /// <summary>
    /// Only builds the access objects; the two FPGA memory zones share one fpgaMemoryAccess at
    /// different base addresses, and no hardware is touched here.
    /// </summary>
    public AptinaController(IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess, uint i2CControllerBaseAddress, uint aptinaReceiverBaseAddress, uint gpioSensorResetPin, uint gpioEnablePin)
    {
      m_gpioAccess = gpioAccess;
      m_gpioEnablePin = gpioEnablePin;
      m_gpioSensorResetPin = gpioSensorResetPin;

      m_i2CControllerSequencer = new I2CControllerSequencer(new FpgaMemoryZoneAccess(fpgaMemoryAccess, i2CControllerBaseAddress));

      m_aptinaRegisterAccess = new AptinaRegisterAccess(m_i2CControllerSequencer);
      m_aptinaReceiverFpga = new AptinaReceiverFpga(new FpgaMemoryZoneAccess(fpgaMemoryAccess, aptinaReceiverBaseAddress));
    }

    public void Init(int mode, int lvdsLanes, double fps)
    {
      // SensorReset(1) drives the reset pin low and SensorReset(0) drives it high; the 200 ms and
      // 500 ms pauses frame that pulse before any register access.
      SensorReset(1); //reset low (0 = high) 
      Sleep(200);
      SensorReset(0); //reset high  
      Sleep(500);

      // The receiver is reset after the sensor comes out of reset and before any sensor register
      // is loaded.
      m_aptinaReceiverFpga.Reset();
      Sleep(200);

      //Initializations

      // Load sequencer
      AptinaInitializer.LoadSequencerOriginal(m_aptinaRegisterAccess);

      // Read into a local: the ChipVersion property is not updated here, and this value only
      // chooses whether the AR0135 patch is loaded.
      ushort chipVersion = ReadFromSensorRegister(AptinaRegisterAddresses.ChipVersionReg);

      // Apply improvements for character mura (AR0135 patch).
      if (chipVersion == ChipVersionAr0135)
      {
        AptinaInitializer.LoadCharImprovmentsAS2(m_aptinaRegisterAccess);
      }

      Log.LogInformation($"CmosVersion = 0x{chipVersion:X4}");

      ulong fuseId = ReadFuseId();
      Log.LogInformation($"Sensor fuseID: 0x{fuseId:X16}");

      // PLL configuration runs before the frame-rate setup that takes fps.
      AptinaInitializer.AptinaPllConfig(m_aptinaRegisterAccess);

      AptinaInitializer.Aptina1280X960X25_30Fps(m_aptinaRegisterAccess, fps);

      WriteToSensorRegister(AptinaRegisterAddresses.HISPI_CONTROL_STATUS, 0x0008);       // From Aptina Mean Mode
      WriteToSensorRegister(AptinaRegisterAddresses.DIGITAL_BINNING, 0x0020);            // From Aptina Mean Mode 
      WriteToSensorRegister(AptinaRegisterAddresses.ROW_SPEED, 0x0010);                  // From Aptina Mean Mode
      // Starting timing is TimingTable[4]; a later LvdsTuning call replaces it.
      WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[DefaultHispiTiming]);  //AR0134 A; 0x79 AR0135; from Aptina mean mode
      ModifySensorRegister(AptinaRegisterAddresses.DATAPATH_SELECT, 0x0010, 0x0000);     // From Aptina Mean Mode

      // Version equality compares all four components, so only a PCB version parsed as exactly
      // "3.7" gets the 0xC000 bits; for example "3.7.0" does not match. With 0x00 as the clear
      // mask, no bits are cleared in either case.
      Version pcbVersion = FpgaMonitoring.GetFpgaPcbVersion(false);
      ModifySensorRegister(AptinaRegisterAddresses.READ_MODE, pcbVersion == Version.Parse("3.7") ? (ushort)0xC000 : (ushort)0x0000, 0x00);   // From Aptina Mean Mode
      ModifySensorRegister(AptinaRegisterAddresses.EMBEDDED_DATA_CTRL, 0x0180, 0x0000);  // From Aptina customization for Quad. Remove embedded data and stats.

      // The receiver gets StreamingControl as a callback, so it can start and stop sensor
      // streaming during its own setup.
      InitAptinaRx();
      WriteToSensorRegister(AptinaRegisterAddresses.RESET_REGISTER, 0x005C);              // Aptina Datasheet
      WriteToSensorRegister(AptinaRegisterAddresses.FLASH, 0x0100);                       // Aptina Datasheet

      WriteToSensorRegister(AptinaRegisterAddresses.FINE_INTEGRATION_TIME, 0x0000);
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_DATA_RED, 0x0000);
      // Calls the private overload directly, so m_testPattern keeps its old value.
      SetTestPattern(TestPattern.Off);                                                    // Off

      Log.LogInformation("[InitAptina] Aptina CMOS initialization completed");
    }

    /// <inheritdoc/>
    public double ReadTemperatureCelcius()
    {
      // The control value 17 is written before the calibration and data reads.
      WriteToSensorRegister(AptinaRegisterAddresses.TEMPSENS_CTRL, 17);

      // You can compute the temperature in Celsius as:  TCels = K * RawValue+ C
      ushort calib2 = ReadFromSensorRegister(AptinaRegisterAddresses.TEMPSENS_CALIB2);

      // Linear model through the calibration points: a raw value equal to calib2 gives 55 °C, and
      // for AR0134 a raw value equal to calib1 gives 70 °C. Example: calib1 = 700 and calib2 = 600
      // give k = 0.15 and c = −35, so a raw value of 650 reads as 62.5 °C.
      double k;
      if (ChipVersion == ChipVersionAr0134)
      {
        ushort calib1 = ReadFromSensorRegister(AptinaRegisterAddresses.TEMPSENS_CALIB1);
        // calib1 − calib2 is computed as int, so calib1 < calib2 gives a negative k instead of
        // wrapping around.
        k = 15.0 / (calib1 - calib2);
      }
      else
      {
        // k for AR0135 is currently an estimation!
        k = 0.7;
      }

      double c = 55 - (k * calib2);
      ushort tempSensData = ReadFromSensorRegister(AptinaRegisterAddresses.TEMPSENS_DATA);
      double temperature = (k * tempSensData) + c;
      return temperature;
    }

    /// <summary>
    /// Probes each TimingTable index by writing HISPI_TIMING and asking the verifier whether frames
    /// are arriving. It sweeps forward from 0, reverses after a failure that follows running
    /// indices, and picks the middle of the widest run of running indices. It then sweeps back
    /// until it reaches that index. A second reversal before that point triggers the fixed
    /// fallbacks. Throws if the final check fails.
    /// </summary>
    public void LvdsTuning(IVdmaVerifier verifier)
    {
      bool[] isRunning = new bool[TimingTable.Length];
      int[] sizeOfHole = new int[TimingTable.Length];
      int indexWithLargestHole = 0;

      int charUnderTest = 0;
      int selectedChar = 0;
      bool finalResult;

      // Designate direction of traverse for the time table. -1 means we are traversing back towards straight zero.
      int traverseDirection = 1;
      int directionChangedCount = 0;

      int numRunning = 0;

      // Index 0 is probed before the loop, so inside the loop charUnderTest − traverseDirection
      // always points at an index already tested.
      WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[charUnderTest]);
      // The waits on both sides of the pointer reset let the running check cover frames received
      // with the new timing only.
      Sleep(50);
      verifier.UpdatePointersAndResetErrors();
      Sleep(50);
      isRunning[charUnderTest] = verifier.IsRunning(out _);

      if (isRunning[charUnderTest])
      {
        numRunning++;
      }

      charUnderTest++;
      Log.LogDebug("[LvdsTuning] Trying TimeIndex: " + charUnderTest);

      while (true)
      {
        WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[charUnderTest]);
        Sleep(50);
        verifier.UpdatePointersAndResetErrors();
        Sleep(50);
        isRunning[charUnderTest] = verifier.IsRunning(out _);

        if (isRunning[charUnderTest])
        {
          numRunning++;
        }

        // Reverses only after a failure that follows a running index, and only once more than two
        // indices have run since the last reversal; this keeps an isolated pass from ending the
        // sweep.
        if (!isRunning[charUnderTest] && isRunning[charUnderTest - traverseDirection] && numRunning > 2)
        {
          traverseDirection = -traverseDirection;
          directionChangedCount++;
          numRunning = 0;

          if (directionChangedCount == 1)
          {
            // For each start of a run (a failing index followed by a running one, or indices 0 and
            // 1 both running), walks forward, wrapping modulo 15, to the first failing index. It
            // stores the run length and keeps the index of the longest run. Indices not yet tested
            // are still false, so they count as failing.
            for (int i = 1; i < TimingTable.Length; ++i)
            {
              if ((!isRunning[i - 1] && isRunning[i]) || (i == 1 && isRunning[0] && isRunning[1]))
              {
                for (int j = i + 1; j < TimingTable.Length + i; ++j)
                {
                  if (isRunning[(j - 1) % TimingTable.Length] && !isRunning[j % TimingTable.Length])
                  {
                    sizeOfHole[i] = j - i;
                    if (sizeOfHole[indexWithLargestHole] < sizeOfHole[i])
                    {
                      indexWithLargestHole = i;
                    }

                    break;
                  }
                }
              }
            }

            // Example: indices 2 to 6 run and 7 fails, so the sweep reverses at 7. The run
            // starting at 2 has length 5, and selectedChar = (5/2 + 2) % 15 = 4. The backward
            // sweep then retests 6, 5 and 4.
            selectedChar = ((sizeOfHole[indexWithLargestHole] / 2) + indexWithLargestHole) % TimingTable.Length;
          }
        }
        else
        {
          // Reaching the last index forces the reversal even without a failure.
          if (charUnderTest == TimingTable.Length - 1)
          {
            traverseDirection = -1;
            directionChangedCount++;
            numRunning = 0;
          }

          // Returning to index 0 after a reversal counts as a second direction change, which leads
          // to the fallback below.
          if (charUnderTest == 0 && directionChangedCount > 0)
          {
            traverseDirection = 1;
            directionChangedCount++;
            numRunning = 0;
          }

          // While on the backward sweep, the run search repeats at every step, so retested entries
          // can move selectedChar.
          if (directionChangedCount == 1)
          {
            for (int i = 1; i < TimingTable.Length; ++i)
            {
              if ((!isRunning[i - 1] && isRunning[i]) || (i == 1 && isRunning[0] && isRunning[1]))
              {
                for (int j = i + 1; j < TimingTable.Length + i; ++j)
                {
                  if (isRunning[(j - 1) % TimingTable.Length] && !isRunning[j % TimingTable.Length])
                  {
                    sizeOfHole[i] = j - i;

                    if (sizeOfHole[indexWithLargestHole] < sizeOfHole[i])
                    {
                      indexWithLargestHole = i;
                    }

                    break;
                  }
                }
              }
            }

            selectedChar = ((sizeOfHole[indexWithLargestHole] / 2) + indexWithLargestHole) % TimingTable.Length;
          }
        }

        // Reached on a second reversal before the sweep met selectedChar. Index 4 is tried first
        // and index 11 second, and the second result is final. The logs and the exception still
        // report selectedChar, not the fallback used.
        if (directionChangedCount == 2)
        {
          // Should never got here. Log error and set to AR0134 default value
          WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[DefaultHispiTiming]);
          Log.LogDebug("[LvdsTuning] Aptina LVDS tuning failed! Trying default TimeIndex: " + DefaultHispiTiming);
          Sleep(50);
          verifier.UpdatePointersAndResetErrors();
          Sleep(100);
          finalResult = verifier.IsRunning(out _);

          if (finalResult)
          {
            break;
          }

          // AR0135 - Something worng?
          WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[DefaultHispiTiming2]);
          Log.LogDebug("[LvdsTuning] Aptina LVDS tuning failed! Trying default TimeIndex (2): " + DefaultHispiTiming2);
          Sleep(50);
          verifier.UpdatePointersAndResetErrors();
          Sleep(100);
          finalResult = verifier.IsRunning(out _);

          break;
        }

        // Stops on the selected index; the last HISPI_TIMING write was TimingTable[selectedChar],
        // so the sensor keeps that timing.
        if (directionChangedCount == 1 && selectedChar == charUnderTest)
        {
          finalResult = isRunning[charUnderTest];
          break;
        }

        charUnderTest += traverseDirection;
        Log.LogDebug("[LvdsTuning] Trying TimeIndex: " + charUnderTest);
      }

      // On failure, the register keeps whichever timing was written last.
      if (!finalResult)
      {
        throw new System.Exception(String.Format("[LvdsTuning] Failed to tune Aptina LVDS! TimeIndex: {0}", selectedChar));
      }

      Log.LogDebug("[LvdsTuning] Aptina LVDS tuned! TimeIndex: " + selectedChar);
    }


    /// <summary>
    /// Same sweep and run search as the verifier overload, but the check is the receiver FPGA's own
    /// IsRunning. Streaming is stopped around each HISPI timing change.
    /// </summary>
    public void LvdsTuning()
    {
      bool[] isRunning = new bool[TimingTable.Length];
      int[] sizeOfHole = new int[TimingTable.Length];
      int indexWithLargestHole = 0;

      int charUnderTest = 0;
      int selectedChar = 0;
      bool finalResult;

      // Designate direction of traverse for the time table. -1 means we are traversing back towards straight zero.
      int traverseDirection = 1;
      int directionChangedCount = 0;

      int numRunning = 0;

      // Streaming is stopped for at least one frame before the timing write. Receiver errors are
      // reset before the restart for index 0, and after the restart inside the loop.
      StreamingControl(false);
      Sleep(33); // Wait at least one frame
      WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[charUnderTest]);
      m_aptinaReceiverFpga.ResetErrors();
      StreamingControl(true);
      Sleep(100);

      isRunning[charUnderTest] = m_aptinaReceiverFpga.IsRunning();

      if (isRunning[charUnderTest])
      {
        numRunning++;
      }

      charUnderTest++;
      Log.LogDebug("[LvdsTuning2] Trying TimeIndex: " + charUnderTest);

      while (true)
      {
        StreamingControl(false);
        Sleep(33); // Wait at least one frame before changing the Hispi timing
        WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[charUnderTest]);
        StreamingControl(true);

        m_aptinaReceiverFpga.ResetErrors();
        // A 100 ms settle before the running check lets the receiver lock onto the new timing.
        Sleep(100);

        isRunning[charUnderTest] = m_aptinaReceiverFpga.IsRunning();

        if (isRunning[charUnderTest])
        {
          numRunning++;
        }

        if (!isRunning[charUnderTest] && isRunning[charUnderTest - traverseDirection] && numRunning > 2)
        {
          traverseDirection = -traverseDirection;
          directionChangedCount++;
          numRunning = 0;

          if (directionChangedCount == 1)
          {
            for (int i = 1; i < TimingTable.Length; ++i)
            {
              if ((!isRunning[i - 1] && isRunning[i]) || (i == 1 && isRunning[0] && isRunning[1]))
              {
                for (int j = i + 1; j < TimingTable.Length + i; ++j)
                {
                  if (isRunning[(j - 1) % TimingTable.Length] && !isRunning[j % TimingTable.Length])
                  {
                    sizeOfHole[i] = j - i;
                    if (sizeOfHole[indexWithLargestHole] < sizeOfHole[i])
                    {
                      indexWithLargestHole = i;
                    }

                    break;
                  }
                }
              }
            }

            selectedChar = ((sizeOfHole[indexWithLargestHole] / 2) + indexWithLargestHole) % TimingTable.Length;
          }
        }
        else
        {
          if (charUnderTest == TimingTable.Length - 1)
          {
            traverseDirection = -1;
            directionChangedCount++;
            numRunning = 0;
          }

          if (charUnderTest == 0 && directionChangedCount > 0)
          {
            traverseDirection = 1;
            directionChangedCount++;
            numRunning = 0;
          }

          if (directionChangedCount == 1)
          {
            for (int i = 1; i < TimingTable.Length; ++i)
            {
              if ((!isRunning[i - 1] && isRunning[i]) || (i == 1 && isRunning[0] && isRunning[1]))
              {
                for (int j = i + 1; j < TimingTable.Length + i; ++j)
                {
                  if (isRunning[(j - 1) % TimingTable.Length] && !isRunning[j % TimingTable.Length])
                  {
                    sizeOfHole[i] = j - i;

                    if (sizeOfHole[indexWithLargestHole] < sizeOfHole[i])
                    {
                      indexWithLargestHole = i;
                    }

                    break;
                  }
                }
              }
            }

            selectedChar = ((sizeOfHole[indexWithLargestHole] / 2) + indexWithLargestHole) % TimingTable.Length;
          }
        }

        // Unlike the sweep steps, these fallback writes are made without stopping streaming.
        if (directionChangedCount == 2)
        {
          // Should never got here. Log error and set to AR0134 default value
          WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[DefaultHispiTiming]);
          Log.LogDebug("[LvdsTuning2] Aptina LVDS tuning failed! Trying default TimeIndex: " + DefaultHispiTiming);
          Sleep(50);
          m_aptinaReceiverFpga.ResetErrors();
          Sleep(100);
          finalResult = m_aptinaReceiverFpga.IsRunning();

          if (finalResult)
          {
            break;
          }

          // AR0135 - Something wrong?
          WriteToSensorRegister(AptinaRegisterAddresses.HISPI_TIMING, TimingTable[DefaultHispiTiming2]);
          Log.LogDebug("[LvdsTuning2] Aptina LVDS tuning failed! Trying default TimeIndex (2): " + DefaultHispiTiming2);
          Sleep(50);
          m_aptinaReceiverFpga.ResetErrors();
          Sleep(100);
          finalResult = m_aptinaReceiverFpga.IsRunning();

          break;
        }

        if (directionChangedCount == 1 && selectedChar == charUnderTest)
        {
          finalResult = isRunning[charUnderTest];
          break;
        }

        charUnderTest += traverseDirection;
        Log.LogDebug("[LvdsTuning2] Trying TimeIndex: " + charUnderTest);
      }

      if (!finalResult)
      {
        throw new Exception(String.Format("[LvdsTuning2] Failed to tune Aptina LVDS! TimeIndex: {0}", selectedChar));
      }

      Log.LogDebug("[LvdsTuning2] Aptina LVDS tuned! TimeIndex: " + selectedChar);
    }

    /// <summary>
    /// Computes only and writes nothing; an out-of-range exposure throws before any gain value is
    /// computed.
    /// </summary>
    protected ExposureRegisterValues ComputeExposureRegisterValues(TimeSpan exposureTime, Gain gain)
    {
      ushort exposureTimeRegisterValue;
      ComputeExposureTimeRegisterValue(exposureTime, out exposureTimeRegisterValue);

      int analogGainFactor;
      ushort digitalGainFactor;
      ComputeGainFactors(gain, out analogGainFactor, out digitalGainFactor);

      ushort digitalTestRegisterValue = ComputeDigitalTestRegisterValue(analogGainFactor);

      return new ExposureRegisterValues(exposureTimeRegisterValue, digitalTestRegisterValue, digitalGainFactor, analogGainFactor);
    }

    private void ComputeExposureTimeRegisterValue(TimeSpan exposureTime, out ushort nbCoarseIntegrationLines)
    {
      // Example: 1 ms / 18.69 µs ≈ 53.5, which rounds to 54 lines; 20 ms gives about 1070 lines,
      // more than Height, and throws "overflow".
      nbCoarseIntegrationLines = (ushort)Math.Round(exposureTime.DivideBy(LineTime));

      if (nbCoarseIntegrationLines < MinimumLineCountForExposure)
      {
        throw new Exception("exposureTime underflow.");
      }
      else if (nbCoarseIntegrationLines > Height)
      {
        throw new Exception("exposureTime overflow.");
      }
    }

    /// <summary>
    /// Writes only the coarse integration time; gain registers keep their values.
    /// </summary>
    private void SetExposure(TimeSpan exposureTime)
    {
      ushort nbCoarseIntegrationLines;
      ComputeExposureTimeRegisterValue(exposureTime, out nbCoarseIntegrationLines);
      WriteToSensorRegister(AptinaRegisterAddresses.COARSE_INTEGRATION_TIME, nbCoarseIntegrationLines);
    }

    /// <summary>
    /// Inverse of the line-count conversion: 54 lines give 54 × 18.69 µs ≈ 1.009 ms.
    /// </summary>
    public static TimeSpan ToExposureTime(int coarseIntegrationLines)
    {
      return LineTime.MultiplyBy(coarseIntegrationLines);
    }

    /// <summary>
    /// Chooses the largest analog step (1, 2, 4 or 8) below the requested factor, with a margin of
    /// 1 to 2 digital steps. The remainder goes to the 1/32-step digital code. Example: a factor of
    /// 3.0 gives analog 2 and a remainder of 1.5, which becomes digital code 48.
    /// </summary>
    private void ComputeGainFactors(Gain requestedGain, out int analogGainFactor, out ushort digitalGainFactor32)
    {
      // Initialization
      double directionalGainFactor = requestedGain.ScaleFactor;

      // Analog gain factor
      if (directionalGainFactor < (2 - (DigitalGainStep / 2))) // <  1.984375
      {
        analogGainFactor = 1;
      }
      else if (directionalGainFactor < (4 - DigitalGainStep)) // <  3.96875
      {
        analogGainFactor = 2;
      }
      else if (directionalGainFactor < (8 - (DigitalGainStep * 2))) // < 7.9375
      {
        analogGainFactor = 4;
      }
      else
      {
        analogGainFactor = 8;
      }

      // The remainder stays below the next analog threshold divided by the chosen step, which
      // keeps the digital code near or under 64 except when analog is 8.
      directionalGainFactor /= analogGainFactor;

      // Digital gain factor 32
      digitalGainFactor32 = ComputeDigitalGainRegisterValue(directionalGainFactor);
    }

    /// <summary>
    /// Clamps at both ends: remainders up to 0.046875 give code 1, and remainders of 7.953125 or
    /// more give code 255; the top gain of 63.75 leaves 7.96875 after dividing by 8 and so gives
    /// 255.
    /// </summary>
    private ushort ComputeDigitalGainRegisterValue(double gainFactor)
    {
      if (gainFactor <= MinDigitalGain + (DigitalGainStep / 2))
      {
        return 0x0001; // Split gain 1 / 32: 0001 = 1/32ths
      }
      else if (gainFactor >= MaxDigitalGain - (DigitalGainStep / 2))
      {
        return 0x00FF; // Split gain erratum for values: erratum for values 248 and up.  Only 255 = 7.96875 and 254 = 7.90625 are allowed.
      }
      else
      {
        // Adding 0.5 before the integer cast rounds half up for these positive values: 1.5 /
        // (1/32) = 48, and 48.5 truncates to 48.
        ushort digitalGainFactor32 = (ushort)(0.5 + (gainFactor / DigitalGainStep));
        return digitalGainFactor32;
      }
    }

    /// <summary>
    /// All three values are computed, and can throw, before any register is written; the out
    /// parameter returns them to the caller.
    /// </summary>
    public void SetExposureAndGain(TimeSpan exposureTime, Gain requestedGain, out ExposureRegisterValues exposureRegisterValues)
    {
      exposureRegisterValues = ComputeExposureRegisterValues(exposureTime, requestedGain);
      AddressData[] addressesAndValues = ConvertToAddressesAndValues(exposureRegisterValues);
      WriteToSensorRegister(addressesAndValues);
    }

    protected static AddressData[] ConvertToAddressesAndValues(ExposureRegisterValues exposureRegisterValues)
    {
      // The three writes always go in this order: integration time, global gain, digital test.
      AddressData[] addressesAndValues = new AddressData[3];

      addressesAndValues[0] = new AddressData((ushort)AptinaRegisterAddresses.COARSE_INTEGRATION_TIME, exposureRegisterValues.CoarseIntegrationTime);

      // Merged Aptina: Global gain reg has been added. Register file based on rev 2 of Aptina datasheet (June 2013)
      addressesAndValues[1] = new AddressData((ushort)AptinaRegisterAddresses.GLOBAL_GAIN, exposureRegisterValues.GlobalGain);
      addressesAndValues[2] = new AddressData((ushort)AptinaRegisterAddresses.DIGITAL_TEST, exposureRegisterValues.DigitalTest);

      return addressesAndValues;
    }

    /// <summary>
    /// Example: analog factor 2 gives 0x0080 | 0x10 = 0x0090. An unexpected factor falls back to
    /// the same bits as factor 1.
    /// </summary>
    private ushort ComputeDigitalTestRegisterValue(int analogGainFactor)
    {
      ushort digitalTestRegisterValue = DigitalTestValueExceptGain;

      switch (analogGainFactor)
      {
        case 1:
          digitalTestRegisterValue |= 0x00;
          break;

        case 2:
          digitalTestRegisterValue |= 0x10;
          break;

        case 4:
          digitalTestRegisterValue |= 0x20;
          break;

        case 8:
          digitalTestRegisterValue |= 0x30;
          break;

        default:
          digitalTestRegisterValue |= 0x00;
          break;
      }

      return digitalTestRegisterValue;
    }

    /// <summary>
    /// Any powerStatus other than 1 powers down. CmosVersionFound is raised on both paths, with
    /// null after a power-down.
    /// </summary>
    public void PowerControl(uint powerStatus)
    {
      // Cleared first, so a failed identification leaves it null.
      CmosVersion = null;

      if (powerStatus == 1)
      {
        // The I2C sequencer must be set up before the chip version reads below.
        m_i2CControllerSequencer.Init(400, 62500);
        Sleep(100);
        // Clears the enable pin bits, then releases reset, before reading the chip.
        m_gpioAccess.Modify(GpioAccess.GPIO0, 0x00, m_gpioEnablePin);
        Sleep(10);
        SensorReset(0); //low (0 = high) 
        Sleep(100);

        ushort cmosVersion = ReadFromSensorRegister(AptinaRegisterAddresses.ChipVersionReg);// %X8
        ushort revisionNumber = ReadFromSensorRegister(AptinaRegisterAddresses.REVISION_NUMBER);// %X8

        if (cmosVersion == ChipVersionAr0135)
        {
          Log.LogInformation($"[AptinaPowerControl] Aptina AR0135 detected, Rev: {revisionNumber}");
        }
        else if (cmosVersion == ChipVersionAr0134)
        {
          Log.LogInformation($"[AptinaPowerControl] Aptina AR0134 detected, Rev: {revisionNumber}");
        }
        else
        {
          // Throwing here skips the ChipVersion update and the CmosVersionFound event.
          throw new Exception(String.Format("[AptinaPowerControl] Trouble with I2C or Wrong Aptina CMOS (Version: 0x{0:X})", cmosVersion));
        }

        ChipVersion = cmosVersion;
        // Both numbers are written in decimal: version 0x2406 with revision 3 gives "9222.3".
        CmosVersion = cmosVersion + "." + revisionNumber;
      }
      else
      {
        SensorReset(1); //high reset 
      }

      CmosVersionFound?.Invoke(CmosVersion);
    }

    /// <summary>
    /// Maps each enum value to a TEST_PATTERN_MODE code; any other value throws before logging.
    /// </summary>
    private void SetTestPattern(TestPattern testPattern)
    {
      switch (testPattern)
      {
        case TestPattern.Off:
          WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x0000);
          break;

        case TestPattern.SolidColor:
          WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x0001);
          break;

        case TestPattern.ColorBars:
          WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x0002);
          break;

        case TestPattern.FadeGrayColorBars:
          WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x0003);
          break;

        case TestPattern.WalkingOnes:
          WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x100);       //Walking ones and zeros
          break;

        default:
          throw new System.Exception("Unknown test pattern.");
      }

      Log.LogInformation($"[AptinaTestPatern] Aptina CMOS test pattern: {testPattern}");
    }

    /// <summary>
    /// Mode 1 is the same code as TestPattern.SolidColor, so these four values feed that mode;
    /// m_testPattern is not updated.
    /// </summary>
    public void SetTestPattern(ushort red, ushort greenRed, ushort greenBlue, ushort blue)
    {
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_DATA_GREENB, greenBlue);
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_DATA_GREENR, greenRed);
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_DATA_BLUE, blue);
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_DATA_RED, red);    // last one
      WriteToSensorRegister(AptinaRegisterAddresses.TEST_PATTERN_MODE, 0x0001);
    }

    /// <summary>
    /// Must come before FinishSync. It waits twice about two frames, first for the new exposure and
    /// then for streaming to stop. It then stages, but does not send, a RESET_REGISTER value.
    /// </summary>
    public void PrepareToSync(TimeSpan exposureTime)
    {
      SetExposure(exposureTime);
      Sleep(66); // Wait at least 2 frames to apply
      StreamingControl(false);
      Sleep(66); // Wait at least 2 frames to apply

      ushort value;
      value = ReadFromSensorRegister(AptinaRegisterAddresses.RESET_REGISTER);
      // Clears 0x0002 and sets 0x0004, the same bit changes StreamingControl(true) makes; the
      // other bits keep the value read back.
      value &= unchecked((ushort)~0x0002);
      value |=  0x0004;
      PrepareToWriteToSensorRegister(AptinaRegisterAddresses.RESET_REGISTER, value);                      //hold_standby
    }

    /// <summary>
    /// Releases the write staged by PrepareToSync without waiting for it to complete.
    /// </summary>
    public void FinishSync()
    {
      StartToWriteToSensorRegister(false);
    }

    /// <summary>
    /// Passes setBits and clrBits straight to the register access object's Modify.
    /// </summary>
    private void ModifySensorRegister(AptinaRegisterAddresses address, ushort setBits, ushort clrBits)
    {
      m_aptinaRegisterAccess.Modify(address, setBits, clrBits);
    }

    private void WriteToSensorRegister(AptinaRegisterAddresses address, ushort data)
    {
      m_aptinaRegisterAccess.Write(address, data);
    }

    private void PrepareToWriteToSensorRegister(AptinaRegisterAddresses address, ushort data)
    {
      m_aptinaRegisterAccess.PrepareToWrite((ushort)address, data);
    }

    private void StartToWriteToSensorRegister(bool blockTillCompletion)
    {
      m_aptinaRegisterAccess.WriteStart(blockTillCompletion);
    }

    private void WriteToSensorRegister(IReadOnlyList<AddressData> addressesAndValues)
    {
      m_aptinaRegisterAccess.Write(addressesAndValues);
    }

    private ushort ReadFromSensorRegister(AptinaRegisterAddresses address)
    {
      return m_aptinaRegisterAccess.Read(address);
    }

    /// <summary>
    /// Passes StreamingControl so the receiver can toggle sensor streaming during its own
    /// initialization.
    /// </summary>
    private void InitAptinaRx()
    {
      m_aptinaReceiverFpga.Initialize(StreamingControl);
    }

    /// <summary>
    /// Read Aptina Fuse-ID
    /// </summary>
    /// <returns>First (1/s Word) 64 (4/4*16 bit) bits of the 128 bit Aptina Fuse-ID Word </returns>
    private ulong ReadFuseId()
    {
      // The four fuse words are read only while RESET_REGISTER bit 0x0020 is set; the bit is
      // cleared again afterwards.
      ModifySensorRegister(AptinaRegisterAddresses.RESET_REGISTER, 0x0020, 0x0000); // read_fuse

      // The words are joined with w3 highest: words 0x1111, 0x2222, 0x3333 and 0x4444 (w0 to w3)
      // give 0x4444333322221111.
      ulong w0 = m_aptinaRegisterAccess.Read((ushort)0x31F4);
      ulong w1 = m_aptinaRegisterAccess.Read((ushort)0x31F6);
      ulong w2 = m_aptinaRegisterAccess.Read((ushort)0x31F8);
      ulong w3 = m_aptinaRegisterAccess.Read((ushort)0x31FA);

      ModifySensorRegister(AptinaRegisterAddresses.RESET_REGISTER, 0x0000, 0x0020); // ~read_fuse

      // Return concatenated 64 bit of the 128 bit Fuse-ID returned by register reads
      return w3 << 48 | w2 << 32 | w1 << 16 | w0;
    }

    /// <summary>
    /// 0 sets the reset pin bits, 1 clears them, and any other value changes nothing.
    /// </summary>
    private void SensorReset(uint resetStatus)
    {
      m_gpioAccess.Modify(GpioAccess.GPIO0, (resetStatus == 0)? m_gpioSensorResetPin : 0x00, (resetStatus == 1) ? m_gpioSensorResetPin : 0x00); //bit2 = 0 (low), bit2 = 1 (high)
    }

    private static void Sleep(int milliseconds)
    {
      Utilities.SleepUtilities.Sleep(milliseconds);
    }

    /// <summary>
    /// On: sets RESET_REGISTER bit 0x0004 and clears 0x0002. Off: the reverse.
    /// </summary>
    public void StreamingControl(bool enable)
    {
      if (enable)
      {
        ModifySensorRegister(AptinaRegisterAddresses.RESET_REGISTER, 0x0004, 0x0002);      //StreamOn
      }
      else
      {
        ModifySensorRegister(AptinaRegisterAddresses.RESET_REGISTER, 0x0002, 0x0004);      //StreamOff
      }
    }
  }
}
