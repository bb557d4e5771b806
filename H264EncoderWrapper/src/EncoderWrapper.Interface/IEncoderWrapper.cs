using System;

namespace EncoderWrapper.Interface
{
	/// <summary>
	/// Called for each encoded picture: the frame bytes (valid only during the call), their length and
	/// the stamp given to PutImage for that picture.
	/// </summary>
	public delegate void EncoderWrapperNewImageDelegate(nint framePtr, int allocatedSize, ulong indexStamp);

	/// <summary>
	/// An H.264 encoder with a ring of input buffers: PutImage queues a picture, the encoded picture
	/// comes back through NewImageHandler, DropFrames discards pictures still waiting.
	/// </summary>
	public interface IEncoderWrapper : IDisposable
	{
		event EncoderWrapperNewImageDelegate NewImageHandler;

		int ConfigureEncoder(int bitrate, int keyFrameInterval, int pFrameInterval, int frameRateNum, int frameRateDen, EncoderProfile profile);

		int DeConfigureEncoder();

		bool StartEncoder();

		bool StopEncoder();

		bool ResetCounters();

		int PutImage(byte[] image, int length, ulong indexStamp);

		bool DropFrames(int count, out ulong lastIndexStamp);

		int GetFreeBufferCount(out int freeOutputBufferCount);

		bool GetStatusCounters(ref EncoderStatus status);
	}
}
