using System.Runtime.InteropServices;

namespace EncoderWrapper.Interface
{
	/// <summary>H.264 profiles, valued as profile_idc.</summary>
	public enum EncoderProfile
	{
		Baseline = 66,
		Main = 77,
		High = 100
	}

	/// <summary>Picture size, buffer count and rate control of one encoder.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EncoderSettings
	{
		public int width;
		public int height;
		public int bufferSize;
		public int bitrate;
		public int keyInterval;
		public int pFrameInterval;
		public int frameRateN;
		public int frameRateD;
		public EncoderProfile encoderProfile;
		public bool monoChrome;
	}

	/// <summary>
	/// Encoder counters since the last reset: times in milliseconds, sizes in kilobytes, buffer
	/// levels as used input buffers.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EncoderStatus
	{
		public int totalFrames;
		public int totalTime;
		public int idleTime;
		public int totalKBytes;
		public int minBufferLevel;
		public int maxBufferLevel;
		public int droppedFrames;
	}

	/// <summary>Log handed to an encoder; the encoder owns and disposes it.</summary>
	public interface ILog
	{
	}
}
