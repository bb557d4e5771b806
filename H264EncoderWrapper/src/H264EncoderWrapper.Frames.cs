using EncoderWrapper.Interface;
using System.Threading;

/// <summary>
/// The part of the wrapper that creates the native encoder and moves pictures: PutImage queues a
/// picture in one of the encoder's buffers, a delivery thread hands each encoded picture to
/// NewImageHandler, DropFrames discards encoded pictures instead of delivering them. A buffer stays
/// taken from PutImage until its picture is delivered or dropped.
/// </summary>
public partial class H264EncoderWrapper
{
	/// <summary>How long one wait of the delivery thread for an encoded picture lasts.</summary>
	private const int FrameWaitMilliseconds = 100;

	/// <summary>Size of the native encoder object, matched by DestroyEncoder.</summary>
	private const ulong EncoderObjectSize = 512ul;

	private readonly object frameLock = new object();

	private Thread deliveryThread;

	private volatile bool delivering;

	public unsafe H264EncoderWrapper(int nBuffers, int width, int height, bool monoChrome, ILog log)
	{
		this.settings = defaultSettings;
		this.settings.bufferSize = nBuffers > 0 ? nBuffers : defaultSettings.bufferSize;
		this.settings.width = width;
		this.settings.height = height;
		this.settings.monoChrome = monoChrome;
		this._log = log;
		this.pH264SimpleEncoder = Module1.EncoderConstruct((H264SimpleEncoder*)Module1.@new(EncoderObjectSize), this.settings.bufferSize, width, height, monoChrome);
		this.delivering = true;
		this.deliveryThread = new Thread(this.DeliverFrames) { IsBackground = true, Name = "H264EncoderWrapper" };
		this.deliveryThread.Start();
	}

	/// <summary>
	/// Queues one picture (NV12, or luma only when monochrome). Returns 0, or -1 when every buffer
	/// is taken.
	/// </summary>
	public virtual unsafe int PutImage(byte[] image, int length, ulong indexStamp)
	{
		fixed (byte* data = image)
		{
			return Module1.EncoderEncode(this.pH264SimpleEncoder, data, length, indexStamp);
		}
	}

	/// <summary>
	/// Discards up to count encoded pictures that are not delivered yet. True when count pictures
	/// were dropped; lastIndexStamp is the stamp of the last one dropped.
	/// </summary>
	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	public virtual unsafe bool DropFrames(int count, out ulong lastIndexStamp)
	{
		lastIndexStamp = 0ul;
		int dropped = 0;
		ulong* info = stackalloc ulong[2];
		lock (this.frameLock)
		{
			while (dropped < count && Module1.EncoderGetFrameInfo(this.pH264SimpleEncoder, 0, info))
			{
				Module1.EncoderGetFrame(this.pH264SimpleEncoder, null);
				lastIndexStamp = info[1];
				dropped++;
			}
		}
		return dropped == count;
	}

	/// <summary>Returns the free buffers; the out value is the same count, seen from the output side.</summary>
	public virtual unsafe int GetFreeBufferCount(out int freeOutputBufferCount)
	{
		EncoderStatus counters = default(EncoderStatus);
		int free = Module1.EncoderGetStatus(this.pH264SimpleEncoder, (int*)&counters);
		freeOutputBufferCount = free;
		return free;
	}

	[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
	public virtual unsafe bool GetStatusCounters(ref EncoderStatus encoderStatus)
	{
		fixed (EncoderStatus* counters = &encoderStatus)
		{
			return Module1.EncoderGetStatus(this.pH264SimpleEncoder, (int*)counters) >= 0;
		}
	}

	private unsafe void DeliverFrames()
	{
		ulong* info = stackalloc ulong[2];
		while (this.delivering)
		{
			byte[] frame = null;
			ulong stamp = 0ul;
			lock (this.frameLock)
			{
				if (this.pH264SimpleEncoder == null)
				{
					break;
				}
				if (Module1.EncoderGetFrameInfo(this.pH264SimpleEncoder, 0, info))
				{
					frame = new byte[info[0]];
					stamp = info[1];
					fixed (byte* destination = frame)
					{
						Module1.EncoderGetFrame(this.pH264SimpleEncoder, destination);
					}
				}
			}
			if (frame == null)
			{
				// Wait outside the lock so that DropFrames and Dispose are not held up.
				H264SimpleEncoder* encoder = this.pH264SimpleEncoder;
				if (encoder != null)
				{
					Module1.EncoderGetFrameInfo(encoder, FrameWaitMilliseconds, null);
				}
				continue;
			}
			fixed (byte* data = frame)
			{
				this.OnNewImage((nint)data, frame.Length, stamp);
			}
		}
	}

	private void StopDelivery()
	{
		this.delivering = false;
		Thread thread = this.deliveryThread;
		if (thread != null && thread != Thread.CurrentThread)
		{
			thread.Join(2 * FrameWaitMilliseconds + 1000);
		}
		this.deliveryThread = null;
	}
}
