/*
 * Wraps a native H.264 encoder object behind IEncoderWrapper, forwarding each encoder call with
 * the held native pointer to the matching Module1 entry point. ConfigureEncoder merges caller
 * values with static defaults into per-instance settings before handing them to the native side.
 * Encoded frames reach subscribers through the NewImageHandler event, raised by OnNewImage.
 * Disposal stops delivery and destroys the native encoder; the managed path also disposes the log
 * and drops handler references.
 */
using EncoderWrapper.Interface;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

public partial class H264EncoderWrapper : IEncoderWrapper
{
	/// <summary>
	/// Backing delegate for NewImageHandler; the add and remove accessors combine into it and the
	/// raise method reads it.
	/// </summary>
	private EncoderWrapperNewImageDelegate newImageEvent;

	/// <summary>
	/// Shared fallback values, filled once by the static constructor and read by ConfigureEncoder
	/// whenever an argument is not positive.
	/// </summary>
	protected static EncoderSettings defaultSettings;

	protected ILog _log;

	protected EncoderWrapperNewImageDelegate _newImageHandler;

	protected EncoderSettings settings;

	protected EncoderStatus status;

	/// <summary>
	/// Native encoder object; DisposeNative sets it to null after destroying it, so a second
	/// disposal skips destruction.
	/// </summary>
	private unsafe H264SimpleEncoder* pH264SimpleEncoder;

	private void DisposeManaged()
	{
		IDisposable disposableLog = _log as IDisposable;
		if (disposableLog != null)
		{
			disposableLog.Dispose();
		}
		this._log = null;
		this._newImageHandler = null;
		// Managed disposal ends with the native teardown, so Dispose(true) releases both kinds of
		// resources.
		this.DisposeNative();
	}

	private unsafe void DisposeNative()
	{
		// Delivery is stopped before the native object is destroyed.
		this.StopDelivery();
		if (this.pH264SimpleEncoder != null)
		{
			*(long*)this.pH264SimpleEncoder = 0L;
			H264SimpleEncoder* encoder = this.pH264SimpleEncoder;
			if (encoder != null)
			{
				// Flag 1 makes DestroyEncoder run the native destructor and then free the 512-byte
				// block.
				Module1.DestroyEncoder(encoder, 1u);
			}
			this.pH264SimpleEncoder = null;
		}
	}

	public virtual event EncoderWrapperNewImageDelegate NewImageHandler
	{
		// Synchronized accessors lock on this instance, so concurrent subscribe and unsubscribe
		// calls cannot lose an update to the delegate chain.
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			newImageEvent = (EncoderWrapperNewImageDelegate)Delegate.Combine(newImageEvent, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			newImageEvent = (EncoderWrapperNewImageDelegate)Delegate.Remove(newImageEvent, value);
		}
	}

	static H264EncoderWrapper()
	{
		defaultSettings = default(EncoderSettings);
		defaultSettings.width = 1280;
		defaultSettings.height = 960;
		defaultSettings.bufferSize = 8;
		defaultSettings.bitrate = 4000;
		defaultSettings.keyInterval = 150;
		defaultSettings.pFrameInterval = 1;
		// The frame rate is stored as a ratio of numerator over denominator: 30/1 gives 30 frames
		// per second.
		defaultSettings.frameRateN = 30;
		defaultSettings.frameRateD = 1;
		defaultSettings.encoderProfile = EncoderProfile.High;
		defaultSettings.monoChrome = false;
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// Only the disposing path touches managed objects; the other path frees native state
		// alone.
		if (disposing)
		{
			this.DisposeManaged();
		}
		else
		{
			this.DisposeNative();
		}
	}

	/// <summary>
	/// Each argument of zero or below falls back to its default. For example, ConfigureEncoder(0,
	/// 60, -1, 25, 0, Main) yields bitrate 4000, key interval 60, P interval 1 and a 25/1 rate. The
	/// profile is taken as given, and width and height are left untouched. Returns the native
	/// configure result unchanged.
	/// </summary>
	public virtual unsafe int ConfigureEncoder(int bitrate, int keyFrameInterval, int pFrameInterval, int frameRateNum, int frameRateDen, EncoderProfile profile)
	{
		if (bitrate > 0)
		{
			this.settings.bitrate = bitrate;
		}
		else
		{
			this.settings.bitrate = defaultSettings.bitrate;
		}
		if (keyFrameInterval > 0)
		{
			this.settings.keyInterval = keyFrameInterval;
		}
		else
		{
			this.settings.keyInterval = defaultSettings.keyInterval;
		}
		if (pFrameInterval > 0)
		{
			this.settings.pFrameInterval = pFrameInterval;
		}
		else
		{
			this.settings.pFrameInterval = defaultSettings.pFrameInterval;
		}
		if (frameRateNum > 0)
		{
			this.settings.frameRateN = frameRateNum;
		}
		else
		{
			this.settings.frameRateN = defaultSettings.frameRateN;
		}
		if (frameRateDen > 0)
		{
			this.settings.frameRateD = frameRateDen;
		}
		else
		{
			this.settings.frameRateD = defaultSettings.frameRateD;
		}
		this.settings.encoderProfile = profile;
		return Module1.EncoderConfigure(this.pH264SimpleEncoder, this.settings.bitrate, this.settings.keyInterval, this.settings.pFrameInterval, this.settings.frameRateN, this.settings.frameRateD, (int)this.settings.encoderProfile);
	}

	/// <summary>
	/// Start, stop, reset and deconfigure pass the held pointer straight through and return the
	/// native result as is.
	/// </summary>
	public virtual unsafe int DeConfigureEncoder()
	{
		return Module1.EncoderDeConfigure(this.pH264SimpleEncoder);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool StartEncoder()
	{
		return Module1.EncoderStart(this.pH264SimpleEncoder);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool StopEncoder()
	{
		return Module1.EncoderStop(this.pH264SimpleEncoder);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool ResetCounters()
	{
		return Module1.EncoderResetCounters(this.pH264SimpleEncoder);
	}

	[SpecialName]
	protected virtual void raise_NewImageHandler(nint framePtr, int allocatedSize, ulong indexStamp)
	{
		// The delegate is copied to a local first, so an unsubscribe between the null check and
		// the call cannot leave a null to invoke.
		EncoderWrapperNewImageDelegate handler = newImageEvent;
		if (handler != null)
		{
			handler(framePtr, allocatedSize, indexStamp);
		}
	}

	/// <summary>
	/// Entry point for frame delivery; it routes through the virtual raise method so subclasses can
	/// override how subscribers are called.
	/// </summary>
	protected void OnNewImage(nint framePtr, int allocatedSize, ulong indexStamp)
	{
		this.raise_NewImageHandler(framePtr, allocatedSize, indexStamp);
	}
}
