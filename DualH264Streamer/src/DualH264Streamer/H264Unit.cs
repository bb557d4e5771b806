/*
 * Runs two H.264 encoder-and-packetizer sources, one per 1-based video input, and registers them
 * as RTSP sources on a shared media-server unit whose XML configuration supplies resolution,
 * bitrate, frame rate, GOP size and profile. Construction loads the unit configuration, and Start
 * then creates and registers the encoders, while Stop unregisters and disposes them before
 * stopping the unit. Camera frames passed to SendImage are checked against the expected size and
 * thinned to the configured stream rate before encoding. Media-server status events keep a
 * per-input session count, raise StreamingChanged and release pooled buffers when no session is
 * left. Parameter writes are saved to the current config file and pushed to the live encoders,
 * with a reconfigure only when a rate, bitrate, profile or GOP value really changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Timers;
using System.Xml;
using EncoderWrapper.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.MediaServer;
using Lantedor.Memory;
using Lantedor.UnitSimulator;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Entity;
using Lantedor.UnitSimulator.Utilities;
using Sharp.DualH264Streamer;
using Sharp.H264.Interfaces;
using Sharp.General;

namespace DualH264Streamer
{
	/// <summary>
	/// This class runs two instance of the H264 streamer based on the new unit.cs
	/// </summary>
	public class H264Unit : IH264Unit, IDisposable
	{
		private const int DefaultCameraFrameRate = 30;
		private const int DefaultStreamFrameRate = 15;
		private const int DefaultKeyFrameInterval = 100;

		/// <summary>
		/// Queue depth handed to each encoder. The input numbers are 1-based, and every per-input
		/// array below is indexed with input minus one.
		/// </summary>
		private const int Buffers = 8; // Number of buffers in the image queue
		public const int CtxInput = 1;
		public const int LprInput = 2;
		private const int Inputs = 2; // 2 inputs for Context Capture & LPR
		protected const string Codec = "h264";

		/// <summary>
		/// A parameter that cannot be read or set is reported under the key "#error.&lt;name&gt;",
		/// with the 501 text as its value.
		/// </summary>
		private const string ParamNotSupportedVarTemplate = "#error.{0}";
		private const string ParamNotSupported = "501:Parameter is not supported";
		private readonly bool m_useLeakyBucket;

		public event StreamingChangedDelegate StreamingChanged;
		
		/// <summary>
		/// Saved settings go to the current file. The default file is used only when the current
		/// one is missing or fails to load as XML.
		/// </summary>
		private string DefaultUnitConfigFile = Path.Combine(AssemblyDirectory, "H264_dual.config");
		private string UnitConfigFile = Path.Combine(AssemblyDirectory, "current_H264_dual.config");

		private ushort RtspPort { get; }

		/// <summary>
		/// One slot per input. A slot stays null until Start and is set back to null by Stop.
		/// </summary>
		private readonly H264EncoderAndPacketizer[] m_h264Source = new H264EncoderAndPacketizer[Inputs];
		private readonly bool[] m_h264SourceWasStreaming = new bool[Inputs];

		/// <summary>
		/// Keep-every-Nth divisor per input, taken as camera rate divided by stream rate with
		/// integer division. For example, 30 / 15 gives 2, and 30 / 7 gives 4.
		/// </summary>
		private readonly ulong[] m_imageDropRate = new ulong[Inputs];

		/// <summary>
		/// Expected bytes per raw frame, set when the encoder is created. It stays 0 before Start,
		/// so SendImage refuses any frame with a nonzero length until then.
		/// </summary>
		private readonly int[] m_imageSize = new int[Inputs];
		private int m_cameraFrameRate = DefaultCameraFrameRate;

		private Unit m_unit;

		private MemoryBufferPool m_memoryBufferPool;

		private bool m_disposed = false;

		/// <summary>
		/// Runs for the whole life of the instance. It is used only to time live reconfigurations.
		/// </summary>
		private Stopwatch m_stopwatch = new Stopwatch();

		/// <summary>
		/// Enabled is true while at least one RTSP session plays the input. The ref count is the
		/// number of such sessions, raised on a start event and lowered on a stop event.
		/// </summary>
		private bool[] m_h264SourceEnabled = new bool[Inputs];
		private int[] m_h264SourceRefCount = new int[Inputs];

		private bool UseCtx { get; }

		public H264Unit(string macAddress, ushort rtspPort, IPackageLogger logger, IHardwareConfiguration hardwareConfiguration)
		{
			Log.SetLog(logger);
			RtspPort = rtspPort;
			// On ITS hardware only the LPR input is created, and the context input is never
			// initialized, reconfigured or unregistered.
			UseCtx = !hardwareConfiguration.IsIts();  

			NicUtilities.RefreshNetworkList();
			NicUtilities.SetCurrentNic(macAddress);

			var config = new UnitConfig
			{
				Name = "SharpV",
				MAC = macAddress,
				Port = 0,
				SecuredPort = 0,
				RtspPort = rtspPort,
				OVReadySupported = false,
				UnitConfigFile = GetH264UnitConfig()
			};

			m_useLeakyBucket = true;

			try
			{
				m_unit = new Unit(config.Name, true);
				m_unit.EventLogger += M_unit_EventLogger;
				// Handlers are attached before Initialize so log lines raised during
				// initialization are forwarded. If any step throws, the error is logged and the
				// instance keeps whatever was assigned up to that point.
				m_unit.Initialize(config);
				m_unit.EnableOutput = true;
				m_memoryBufferPool = new MemoryBufferPool("H264Unit");
				m_unit.StatusChanged += OnMediaServerStatusChange;
			}
			catch (FileNotFoundException ex)
			{
				Log.LogError($"--- H264Unit:\t Constructor: Missing file '{config.Name}'", ex);
			}
			catch (Exception ex)
			{
				Log.LogError("--- H264Unit:\t Constructor: Unknown exception ", ex);
			}
			Log.LogInformation($"{Codec} video encoder initialized {Inputs} on port {rtspPort}, interface={macAddress}");

			// Gives provisional drop rates from the default camera rate of 30. Start recomputes
			// them with the real input rate.
			UpdateImageDropRate(DefaultCameraFrameRate);

			m_stopwatch.Start();

			// init and start debug timer
			s_PrintDebugTimer = new System.Timers.Timer(60000);
			s_PrintDebugTimer.Elapsed += PrintDebugEvent;
			s_PrintDebugTimer.AutoReset = true;
		}

		/// <summary>
		/// Maps media-server log severities onto the package logger. A severity not listed in the
		/// switch is dropped silently.
		/// </summary>
		private void M_unit_EventLogger(object sender, LogArgument e)
		{
			var severity = e.Severity;

			switch (severity)
			{
				case LogArgumentSeverity.Information:
				case LogArgumentSeverity.Default:
					Log.LogInformation(e.Line);
					break;
				case LogArgumentSeverity.Debug:
				case LogArgumentSeverity.Verbose:
					Log.LogDebug(e.Line);
					break;
				case LogArgumentSeverity.Warning:
					Log.LogWarning(e.Line, e.InnerException);
					break;
				case LogArgumentSeverity.Error:
				case LogArgumentSeverity.Critical:
					Log.LogError(e.Line, e.InnerException);
					break;
			}
		}

		#region Interface IDisoposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		// The bulk of the clean-up code is implemented in Dispose(bool)
		protected void Dispose(bool disposing)
		{
			// Managed resources are released only on an explicit Dispose. The finalizer path only
			// marks the object disposed. A repeat call does nothing.
			if (!m_disposed)
			{
				if (disposing)
				{
					// free other managed objects that implement
					// IDisposable only
					if (m_unit != null)
					{
						// Encoders are stopped and unregistered before the unit is disposed, and
						// only when the unit is running.
						if (m_unit.Started)
						{
							Stop();
						}
						m_unit.StatusChanged -= OnMediaServerStatusChange;
						m_unit.EventLogger -= M_unit_EventLogger;
						m_unit.Dispose();
						m_unit = null;
					}
					if (m_memoryBufferPool != null)
					{
						m_memoryBufferPool.Dispose();
						m_memoryBufferPool = null;
					}
					if (s_PrintDebugTimer != null)
					{
						s_PrintDebugTimer.Enabled = false;
						s_PrintDebugTimer.Elapsed -= PrintDebugEvent;
						s_PrintDebugTimer.Dispose();
					}
				}

				m_disposed = true;
			}
		}

		// Use C# destructor syntax for finalization code.
		~H264Unit()
		{
			Dispose(false);
		}

		#endregion

		#region Interface IH2642Unit

		/// <summary>
		/// Order matters here. Drop rates are set first, the unit must be started before encoders
		/// are registered with it, and the status timer runs only once the encoders exist.
		/// </summary>
		public void Start(int inputFrameRate)
		{
			m_cameraFrameRate = inputFrameRate;
			UpdateImageDropRate(m_cameraFrameRate);
			m_unit.Start();
			InitializeH264AndRtsp();
			s_PrintDebugTimer.Enabled = true;
		}

		/// <summary>
		/// This mirrors Start in reverse. The timer stops first so it does not query encoders while
		/// they are being disposed.
		/// </summary>
		public void Stop()
		{
			s_PrintDebugTimer.Enabled = false;
			// stop Rtsp and encoders
			UnregisterRtsp();
			m_unit.Stop();
		}

		/// <summary>
		/// Returns false for a bad input number or a wrong frame length, and also when the encoder
		/// is not running, so frames sent before Start are not accepted. A frame skipped by the
		/// drop rate still returns true.
		/// </summary>
		public bool SendImage(int videoInput, byte[] image, int frmLengh, ulong imgNumber, TimeSpan imgStamp)
		{
			var ret = false;

			if (videoInput > Inputs || videoInput <= 0)
			{
				Log.LogError($"{Codec} SendImage: wrong videoInput number: {videoInput}");
				return false;
			}

			// The length must equal width times height times bits per pixel divided by 8 for the
			// configured resolution.
			if (frmLengh != m_imageSize[videoInput - 1])
			{
				Log.LogError($"{Codec} SendImage VideoInput {videoInput}: wrong frmLengh: {frmLengh} instead of {m_imageSize[videoInput - 1]}");
				return false;
			}
			// check if we are sending media
			if (m_unit.Started && m_h264Source[videoInput - 1] != null && m_h264Source[videoInput - 1].IsRunning)
			{
				// Image drop rate (e.g. framerate=5, m_streamFrameRate=15 => drop 2 pictures for 1 send)
				// Image number starts at 1 with and increment by 1 at every frame
				if (m_imageDropRate[videoInput - 1] <= 1 || imgNumber % m_imageDropRate[videoInput - 1] == 0)
				{
					ret = m_h264Source[videoInput - 1].PutImage(image, frmLengh, imgStamp);
				}
				else
				{
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Works only while the unit is started and the input's encoder runs. Otherwise it returns
		/// false with an empty dictionary.
		/// </summary>
		public bool GetEncoderStatus(int videoInput, out Dictionary<string, string> encoderStatusDict)
		{
			var ret = false;
			var encoderStatus = new EncoderStatus();
			encoderStatusDict = new Dictionary<string, string>();

			if (videoInput > Inputs || videoInput <= 0)
			{
				Log.LogError($"{Codec} GetEncoderStatus: wrong videoInput number: {videoInput}");
				return false;
			}
			// check if we are sending media
			if (m_unit.Started && m_h264Source[videoInput - 1] != null && m_h264Source[videoInput - 1].IsRunning)
			{
				ret = m_h264Source[videoInput - 1].GetEncoderStatus(ref encoderStatus);

				// convert encoderStatus struct to key value pairs
				foreach (var f in typeof(EncoderStatus).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
				{
					encoderStatusDict.Add(f.Name, f.GetValue(encoderStatus).ToString());
				}

				// add buffer pool status
				encoderStatusDict.Add("allocatedBuffers", m_memoryBufferPool.AllocatedBuffers.ToString());
			}
			return ret;
		}

		/// <summary>
		/// Blank names are skipped. A name with no stored value comes back under its "#error." key
		/// with the 501 text instead of a value.
		/// </summary>
		public List<Tuple<string, string>> GetParameterValues(IEnumerable<string> parameterList)
		{
			var parameterValue = new List<Tuple<string, string>>();

			foreach (var parameter in parameterList)
			{
				if (!string.IsNullOrEmpty(parameter.Trim()))
				{
					var value = GetParameterValue(parameter);
					if (string.IsNullOrEmpty(value))
					{
						parameterValue.Add(new Tuple<string, string>(string.Format(ParamNotSupportedVarTemplate, parameter), ParamNotSupported));
					}
					else
					{
						parameterValue.Add(new Tuple<string, string>(parameter, value));
					}
				}
			}
			return parameterValue;
		}

		/// <summary>
		/// Only names beginning with "VideoInput." are looked up, and anything else yields an empty
		/// string, which callers treat as unsupported.
		/// </summary>
		public string GetParameterValue(string paramName)
		{
			string result = string.Empty;
			if (paramName.StartsWith("VideoInput."))
			{
				result = m_unit.XMLConfig.GetValue(paramName, string.Empty);
			}
			return result;
		}

		/// <summary>
		/// Each name must have an integer as its second dot-separated part, as in
		/// "VideoInput.2.h264.1.Bitrate", which sets input 2. A name that fails this check is
		/// reported as unsupported and never written.
		/// </summary>
		public List<Tuple<string, string>> SetParameterValues(List<Tuple<string, string>> parameterList)
		{
			var parameterValue = new List<Tuple<string, string>>();
			var needInputRestart = new bool[Inputs];

			foreach (var param in parameterList)
			{
				int input = 0;
				string newValue = string.Empty;
				bool needRestart = false;
				if (param.Item1.Split('.').Length > 1 && Int32.TryParse(param.Item1.Split('.')[1], out input) && input > 0 && input <= Inputs)
				{
					newValue = SetValue(param.Item1, param.Item2.Trim("\r\n".ToCharArray()), out needRestart);
					// Restart needs are merged per input, so one changed rate in a batch is enough
					// to reconfigure that input once.
					needInputRestart[input - 1] |= needRestart;
				}
				if (string.IsNullOrEmpty(newValue) || newValue.Equals(ParamNotSupported))
				{
					parameterValue.Add(new Tuple<string, string>(string.Format(ParamNotSupportedVarTemplate, param.Item1), ParamNotSupported));
					Log.LogWarning($"Setting {Codec} encoder parameter '{param.Item1}'='{param.Item2.Trim("\r\n".ToCharArray())}' is not supported.");
				}
				else
				{
					parameterValue.Add(new Tuple<string, string>(param.Item1, newValue));
				}
			}

			// update parameters and restart the needed codec
			if (UseCtx)
			{
				UpdateEncoderParameters(CtxInput, needInputRestart[0]);
			}
			UpdateEncoderParameters(LprInput, needInputRestart[1]);

			return parameterValue;
		}

		/// <summary>
		/// Check if Encoder for the input is running 
		/// </summary>
		/// <param name="videoInput"></param>
		/// <returns></returns>
		public bool IsRunning(int videoInput)
		{
			bool ret = false;

			if (videoInput > Inputs || videoInput <= 0)
			{
				return ret;
			}

			if (m_h264Source[videoInput - 1] != null)
			{
				ret = m_h264Source[videoInput - 1].IsRunning;
			}
			return ret;
		}

		/// <summary>
		/// Returns an empty list when there are no streams, and null if the list cannot be fetched
		/// or if any single stream fails to parse or to report its encoder settings. In that case
		/// streams already collected are dropped.
		/// </summary>
		public List<RtspStreamInfos> GetStreamsList()
		{
			var list = new List<Tuple<int, string, IPEndPoint, string, DateTime, bool>>();
			var outList = new List<RtspStreamInfos>();
			int input = 0;
			int outStreamN = 0;

			if (m_unit.GetStreamsList(out list))
			{
				foreach (var item in list)
				{
					if (ParseUri(item.Item2, out input, out outStreamN))
					{
						int bitrate = 0, keyInt = 0, framerate = 0;
						if (GetEncoderParameters(UseCtx ? input : LprInput, out bitrate, out keyInt, out framerate))

						{
							var stream = new RtspStreamInfos
							{
								SessionID = item.Item1,
								SourceURI = item.Item2,
								Destination = item.Item3.Address.ToString(),
								Transport = item.Item4,
								TimeStarted = item.Item5,
								IsActive = item.Item6,
								Input = input,
								Port = item.Item3.Port,
								StreamNo = outStreamN,
								Encoder = new EncoderInfos
								{
									BitRate = bitrate,
									KeyFrameInterval = keyInt,
									FrameRate = framerate,
									Name = "H264",
								}
							};
							outList.Add(stream);
							var infos = $"Stream SessionID: {stream.SessionID} Source URI: {stream.SourceURI} Destination IP: {stream.Destination} Port: {stream.Port} Transport: {stream.Transport} Started at: {stream.TimeStarted} Status: {stream.IsActive} input {stream.Input} bitrate(kbps) {stream.Encoder.BitRate} key frame interval: {stream.Encoder.KeyFrameInterval} framerate {stream.Encoder.FrameRate} total streams {list.Count}";
							Log.LogDebug(infos);

						}
						else
						{
							Log.LogWarning("Error getting encoder parameters from input: " + input);
							return null;
						}
					}
					else
					{
						Log.LogWarning("Error parsing Uri. Could not get Input and Stream from: " + item.Item2);
						return null;
					}
				}
			}
			else
			{
				Log.LogWarning("Error getting streams list");
				return null;
			}

			return outList;
		}

		/// <summary>
		/// Reverses GetEncoderStatus. The struct is boxed first so that setting its fields through
		/// reflection changes the copy that is finally unboxed.
		/// </summary>
		public static bool ParseEncoderStatus(Dictionary<string, string> encoderStatusDict, out EncoderStatus encoderStatus, out int allocatedBuffers)
		{
			object box = new EncoderStatus();
			var fields = typeof(EncoderStatus).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
			string stringValue;
			bool success = true;

			for (int i = 0; i < fields.Length; i++)
			{
				try
				{
					// A missing key clears success, and conversion of the resulting null fails
					// into the empty catch, so that field keeps its default while the loop goes
					// on.
					success &= encoderStatusDict.TryGetValue(fields[i].Name, out stringValue);
					object value = Convert.ChangeType(stringValue, fields[i].FieldType);
					fields[i].SetValue(box, value);
				}
				catch (Exception)
				{
					// continue
				}
			}
			encoderStatus = (EncoderStatus)box;

			success &= encoderStatusDict.TryGetValue("allocatedBuffers", out stringValue);
			// A missing buffer count leaves the string null, and Convert.ToInt32 turns that into
			// 0.
			allocatedBuffers = Convert.ToInt32(stringValue);

			return success;
		}

		#endregion

		#region Protected

		protected virtual void OnStreamingChanged(int streamNumber, bool started)
		{
			if (StreamingChanged != null)
			{
				StreamingChanged(streamNumber, started);
			}
		}
		#endregion

		#region Private

		/// <summary>
		/// We update the RTSP Streaming event handler in order to get our stream properly started and stopped
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnMediaServerStatusChange(object sender, MediaServerStatusEventArgs e)
		{
			int input = 0;
			int outStreamN = 0;
			int totalRefCount;

			if (e != null)
			{
				var uri = e.UrlRtsp;
				// The parse result is not checked. The input taken from the URL path picks which
				// counter is updated.
				ParseUri(uri, out input, out outStreamN);
				var sid = Convert.ToInt32(e.Session);
				int streamIndex = input - 1;

				// update session reference count
				if (e.Streaming)
				{
					// Two clients on the same input give a count of 2. The input stays enabled
					// until both have sent stop.
					m_h264SourceRefCount[streamIndex]++;
					m_h264SourceEnabled[streamIndex] = true;
				}
				else
				{
					// add guard to avoid negative sessions count
					if (m_h264SourceRefCount[streamIndex] > 0)
					{
						m_h264SourceRefCount[streamIndex]--;
					}
					else
					{
						Log.LogWarning($"{Codec} video stream {input} session={sid} duplicate stop");
					}

					// disable encoder if there is no more sessions
					if (m_h264SourceRefCount[streamIndex] == 0)
					{
						m_h264SourceEnabled[streamIndex] = false;
					}
				}

				// notify encoder status change
				OnStreamingChanged(input, e.Streaming);
				Log.LogInformation($"{Codec} video stream {input} {((e.Streaming) ? "started" : "stopped")}, session={sid}");
			}
			// reclaim memory if no sessions are active
			totalRefCount = 0;
			for (int i = 0; i < Inputs; ++i)
			{
				totalRefCount += m_h264SourceRefCount[i];
			}
			// Pooled buffers are released only when no input has any open session.
			if (totalRefCount == 0)
			{
				m_memoryBufferPool.CleanUnusedBuffers(true);
			}
		}

		/// <summary>
		/// Init codec and RTSP streaming server for all inputs (context capture and LPR)
		/// </summary>
		private void InitializeH264AndRtsp()
		{
			if (UseCtx)
			{
				InitializeH264AndRtspPerInput(CtxInput, false);
				InitializeH264AndRtspPerInput(LprInput, true);
			}
			else  // ITS: process LPR as the first input in the config file
			{
				// The encoder is built from input 2's settings and uses slot 2, but it is
				// published under the URL path of input 1.
				InitializeH264AndRtspPerInput(LprInput, true, 1);
			}
		}

		/// <summary>
		/// unregister RTSP and clear codec encoder for all inputs (context capture and LPR)
		/// </summary>
		private void UnregisterRtsp()
		{
			// Unregister the stream with the MediaServer
			if (UseCtx && m_h264Source[CtxInput - 1] != null)
			{
				m_unit.UnregisterRtspSource(RtspPort, m_h264Source[CtxInput - 1]);
				// Dispose of the source
				m_h264Source[CtxInput - 1].Dispose();
				m_h264Source[CtxInput - 1] = null;
			}
			// Unregister the stream with the MediaServer
			if (m_h264Source[LprInput - 1] != null)
			{
				m_unit.UnregisterRtspSource(RtspPort, m_h264Source[LprInput - 1]);
				// Dispose of the source
				m_h264Source[LprInput - 1].Dispose();
				m_h264Source[LprInput - 1] = null;
			}
			Log.LogInformation($"{Codec} video encoder stopped for VideoInput 1 and 2");
		}

		/// <summary>
		/// Init codec and RTSP streaming server for input interface
		/// </summary>
		/// <param name="inputNumber">used by the image processor</param>
		/// <param name="monochrome">true for LPR input</param>
		private void InitializeH264AndRtspPerInput(int inputNumber, bool monochrome, int uriInput = -1)
		{
			if(uriInput == -1)
			{
				uriInput = inputNumber;
			}
			string uri = GetUri(uriInput, Codec, 1);
			var allResolutions = m_unit.XMLConfig.GetResolutionList(inputNumber, Codec, 1);
			// Only the first listed resolution is used, parsed from a "WIDTHxHEIGHT" string.
			var resolution = allResolutions[0].Split('x');
			int width = Convert.ToInt32(resolution[0]);
			int height = Convert.ToInt32(resolution[1]);
			int maxBitrate = m_unit.XMLConfig.GetMaxBitrate(inputNumber, Codec, 1);
			int minBitrate = m_unit.XMLConfig.GetMinBitrate(inputNumber, Codec, 1);
			int bitrate = m_unit.XMLConfig.GetBitrate(inputNumber, Codec, 1);
			int gopSize = GetGopSize(Codec, inputNumber);
			var profile = GetEncoderProfile(Codec, inputNumber);
			int bitsPerPixel = monochrome ? 8 : 12;
			int frameRate = GetFrameRate(Codec, inputNumber);

			// Get the output image command and create a staging buffer
			m_imageSize[inputNumber - 1] = width * height * bitsPerPixel / 8;
			m_h264Source[inputNumber - 1] = new H264EncoderAndPacketizer(
				uri,
				Unit.MasterDispatcher,
				m_memoryBufferPool,
				bitsPerPixel,
				maxBitrate,
				minBitrate,
				gopSize,
				bitrate,
				Buffers,
				width,
				height,
				profile,
				m_useLeakyBucket)
			{
				FrameRate = frameRate
			};
			// Once registered, the source can be played by RTSP clients on the shared port.
			m_unit.RegisterRTSPSource(RtspPort, m_h264Source[inputNumber - 1]);

			Log.LogInformation($"{Codec} video encoder for VideoInput {inputNumber} started on {uri}. " +
				$"Parameters: {frameRate} FPS, {bitrate} Kbps, interval={gopSize}, profile={profile}");
		}

		/// <summary>
		/// Returns the stored value on success, or an empty string on failure. The restart flag is
		/// raised only for FrameRate, Bitrate, Profile or GopSize, and only when the new string
		/// differs from the stored one.
		/// </summary>
		private string SetValue(string param, string value, out bool needCodecRestart)
		{
			string newValue = string.Empty;
			string convertedValue = $"{value}";
			needCodecRestart = false;

			// apply chages: FrameRate, Bitrate, Profile, GopSize (restart codec)
			if (param.EndsWith(".FrameRate") || param.EndsWith(".Bitrate") || param.EndsWith(".Profile") || param.EndsWith(".GopSize"))
			{
				string currValue = m_unit.XMLConfig.GetValue(param, string.Empty);
				if (!value.Equals(currValue))
				{
					needCodecRestart = true;
				}
			}

			// disabled changes: Resolution, BitRateMode, Rtsp.Port, UseOriginalRTPTimeStamps, Capabilities.*
			if (param.EndsWith(".Resolution") || param.EndsWith(".BitRateMode") || param.EndsWith(".Rtsp.Port") ||
				param.EndsWith(".UseOriginalRTPTimeStamps") || param.Contains(".Capabilities."))
			{
				string currValue = m_unit.XMLConfig.GetValue(param, string.Empty);
				return currValue;
			}

			var parameter = new ParameterPair(param, convertedValue);
			var parameterSetSuccess = m_unit.XMLConfig.SetValue(parameter);
			if (parameterSetSuccess)
			{
				// The whole configuration document is saved after each single change, so the next
				// construction loads it through GetH264UnitConfig.
				m_unit.XMLConfig.GetXMLDocument().Save(UnitConfigFile);
				newValue = value;
			}
			else
			{
				needCodecRestart = false;
			}

			return newValue;
		}

		/// <summary>
		/// Recomputes this input's drop rate from the last camera rate before touching the encoder.
		/// A null slot gets only the new drop rate.
		/// </summary>
		private void UpdateEncoderParameters(int inputNumber, bool restartCodec = false)
		{
			if (inputNumber > Inputs || inputNumber <= 0)
			{
				return;
			}

			m_imageDropRate[inputNumber - 1] = Convert.ToUInt64(m_cameraFrameRate / GetFrameRate(Codec, inputNumber));

			if (m_h264Source[inputNumber - 1] != null)
			{
				var playParams = new MediaParams()
				{
					KeyframesInterval = GetGopSize(Codec, inputNumber),
					Bitrate = m_unit.XMLConfig.GetBitrate(inputNumber, Codec, 1), //kbps
				};

				var frameRate = GetFrameRate(Codec, inputNumber);
				var profile = GetEncoderProfile(Codec, inputNumber);
				Log.LogDebug($"Update {Codec} encoder parameters for VideoInput {inputNumber}: {frameRate}FPS, {playParams.Bitrate}Kbps, interval={playParams.KeyframesInterval}, profile={profile}, restart={restartCodec}");
				
				// A stopped encoder, or a change that needs no restart, just takes the new
				// property values. A running encoder whose rate, bitrate, profile or GOP changed
				// is reconfigured in place, and only the result and elapsed time are logged.
				if (!restartCodec || !m_h264Source[inputNumber - 1].IsRunning)
				{
					// update live configuration
					m_h264Source[inputNumber - 1].PlayParams = playParams;
					m_h264Source[inputNumber - 1].FrameRate = frameRate;
					m_h264Source[inputNumber - 1].EncoderProf = profile;
				}
				else
				{
					// Update live pipeline without restarting network streaming and only clearing pipeline
					long startTime = m_stopwatch.ElapsedMilliseconds;
					bool retVal = m_h264Source[inputNumber - 1].Reconfigure(playParams, frameRate, profile);
					if (retVal)
					{
						Log.LogDebug($"Reconfigure {Codec} encoder parameters for VideoInput {inputNumber}: success. Elapsed={m_stopwatch.ElapsedMilliseconds - startTime}ms");
					}
					else
					{
						Log.LogWarning($"Reconfigure {Codec} encoder parameters for VideoInput {inputNumber}: failed. {frameRate}FPS, {playParams.Bitrate}Kbps, interval={playParams.KeyframesInterval}, profile={profile}, restart={restartCodec}, elapsed={m_stopwatch.ElapsedMilliseconds - startTime}ms");
					}
				}
				// streaming is already on, so calling OnStreamingChanged will send StartStreaming notification
				OnStreamingChanged(inputNumber, m_h264SourceEnabled[inputNumber - 1]);
			}
		}

		/// <summary>
		/// For "/VideoInput/2/h264/1" the parts are "", "VideoInput", "2", "h264" and "1". The
		/// marker sits at index 1, so input is read from index 2 and stream from index 4, giving 2
		/// and 1. With no marker the index runs past the end and false is returned.
		/// </summary>
		public static bool ParseUri(string uri, out int input, out int stream)
		{
			bool ret = false;
			input = 0;
			stream = 0;
			var str = uri.Split('/');

			// search for VideoInput in order to by-pass server wrong url patch for UdpMulticast
			int startIdx = 0;
			foreach (var item in str)
			{
				if (item.Equals("VideoInput"))
					break;
				startIdx++;
			}

			// Uri has to have 6 strings
			if (str.Length >= startIdx + 4)
			{
				ret = int.TryParse(str[startIdx + 1], out input);
				ret &= int.TryParse(str[startIdx + 3], out stream);
			}
			return ret;
		}

		/// <summary>
		/// Returns false with all values 0 for an input outside 1..2 or an input with no encoder.
		/// Otherwise it returns the encoder's own answer.
		/// </summary>
		private bool GetEncoderParameters(int videoInput, out int bitrate, out int keyFrameInterval, out int frameRate)
		{
			var ret = false;
			bitrate = 0;
			keyFrameInterval = 0;
			frameRate = 0;
			if (videoInput > Inputs || videoInput <= 0)
			{
				return ret;
			}
			if (m_h264Source[videoInput - 1] != null)
			{
				ret = m_h264Source[videoInput - 1].GetConfiguration(out bitrate, out keyFrameInterval, out frameRate);
			}
			return ret;
		}

		#endregion

		#region DebugTimerFunctions

		private System.Timers.Timer s_PrintDebugTimer;
		/// <summary>
		/// Logs both encoders' load once a minute. Utilization is busy time times 100 over busy
		/// plus idle time, so 30 busy and 70 idle gives 30.
		/// </summary>
		private void PrintDebugEvent(Object source, ElapsedEventArgs e)
		{
			bool ret = false;
			EncoderStatus encoderStatus = new EncoderStatus();
			int encoderUtilization;
			int testInput = LprInput;  // CtxInput, LprInput

			// LPR
			if (m_unit.Started && m_h264Source[testInput - 1] != null && m_h264Source[testInput - 1].IsRunning)
			{
				ret = m_h264Source[testInput - 1].GetEncoderStatus(ref encoderStatus);
				if (encoderStatus.totalTime + encoderStatus.idleTime == 0)
                {
					encoderUtilization = 0; // prevent div-by-zero
				}
                else
                {
					encoderUtilization = encoderStatus.totalTime * DefaultKeyFrameInterval / (encoderStatus.totalTime + encoderStatus.idleTime);
				}
				Log.LogDebug($"H264 Encoder (LPR), utilization:{encoderUtilization}% buffers:{encoderStatus.minBufferLevel}/{encoderStatus.maxBufferLevel} dropped frames: {encoderStatus.droppedFrames}/{encoderStatus.totalFrames}");
			}

			// CTX
			testInput = CtxInput;
			if (m_unit.Started && m_h264Source[testInput - 1] != null && m_h264Source[testInput - 1].IsRunning)
			{
				ret = m_h264Source[testInput - 1].GetEncoderStatus(ref encoderStatus);
				if (encoderStatus.totalTime + encoderStatus.idleTime == 0)
				{
					encoderUtilization = 0; // prevent div-by-zero
				}
				else
				{
					encoderUtilization = encoderStatus.totalTime * DefaultKeyFrameInterval / (encoderStatus.totalTime + encoderStatus.idleTime);
				}
				Log.LogDebug($"H264 Encoder (CTX), utilization:{encoderUtilization}% buffers:{encoderStatus.minBufferLevel}/{encoderStatus.maxBufferLevel} dropped frames: {encoderStatus.droppedFrames}/{encoderStatus.totalFrames}");
			}
		}
		#endregion

		#region Settings

		/// <summary>
		/// Integer division, so a camera at 25 with a stream at 10 gives 2, meaning every second
		/// frame is kept.
		/// </summary>
		private void UpdateImageDropRate(int inputFrameRate)
		{
			for (int i = 0; i < Inputs; i++)
			{
				m_imageDropRate[i] = Convert.ToUInt64(inputFrameRate / GetFrameRate(Codec, i + 1));
			}
		}

		// NOTE: Context Capture uses VideoInput.1, LPR uses VideoInput.2
		private string GetUri(int entityNbr, string codec, int streamNumber)
		{
			return $"/VideoInput/{entityNbr}/{codec}/{streamNumber}";
		}

		/// <summary>
		/// The stream rate of stream 1 comes from the unit XML. If the value is missing or not an
		/// integer, the default of 15 is used.
		/// </summary>
		private int GetFrameRate(string codec, int inputNumber)
		{
			var ret = Int32.TryParse(m_unit.XMLConfig.GetFrameRate(inputNumber, 1, codec), out int frameRate);
			if (!ret)
			{
				return DefaultStreamFrameRate;
			}
			return frameRate;
		}

		private bool SetStreamCount(int inputNumber, int streams)
		{
			var parameter = new ParameterPair($"VideoInput.{inputNumber}.h264.Capabilities.StreamCount", streams.ToString());
			return m_unit.XMLConfig.SetValue(parameter);
		}

		/// <summary>
		/// If the configured GOP size is not an integer, the default of 100 is used.
		/// </summary>
		private int GetGopSize(string codec, int inputNumber)
		{
			var ret = Int32.TryParse(m_unit.XMLConfig.GetGopSize(inputNumber, 1, codec), out int gopSize);
			if (!ret)
			{
				return DefaultKeyFrameInterval;
			}
			return gopSize;
		}

		private EncoderProfile GetEncoderProfile(string codec, int inputNumber)
		{
			// If no profile is configured, "High" is used. The parse ignores case.
			var str = m_unit.XMLConfig.GetValue($"VideoInput.{inputNumber}.{codec}.{1}.Profile", "High");
			bool ret = Enum.TryParse(str, true, out EncoderProfile profile);
			if (!ret)
			{
				return (EncoderProfile)DefaultKeyFrameInterval;
			}
			return profile;
		}

		#endregion
		/// <summary>
		/// Get directory of executing assembly
		/// </summary>
		private static string AssemblyDirectory
		{
			get
			{
				// CodeBase is a file URI, so its path is unescaped before the directory name is
				// taken.
				string codeBase = Assembly.GetExecutingAssembly().CodeBase;
				UriBuilder uriB = new UriBuilder(codeBase);
				string path = Uri.UnescapeDataString(uriB.Path);
				return Path.GetDirectoryName(path);
			}
		}

		/// <summary>
		/// Returns last known working config file. If not exists or validation fails default config is used instead.
		/// </summary>
		/// <returns></returns>
		private string GetH264UnitConfig()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(UnitConfigFile);
				return UnitConfigFile;
			}
			catch (Exception)
			{
				return DefaultUnitConfigFile;
			}
		}
	}
}
