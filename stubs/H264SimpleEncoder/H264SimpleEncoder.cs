/*
 * Stand-in for H264SimpleEncoder, the native (Intel Media SDK) encoder compiled into H264EncoderWrapper's mixed-mode
 * assembly, which Mono cannot load. It supplies the Module1 entry points H264EncoderWrapper calls
 * (EncoderConstruct ... EncoderGetStatus, new/delete, DestroyEncoder) and hands the encoding on to
 * Debian's ffmpeg with libx264 (apt-get install ffmpeg): raw NV12 (or luma-only) pictures go to
 * ffmpeg's stdin, the H.264 Annex-B stream comes back on stdout and is cut into pictures at the
 * access unit delimiters. Compiled into H264EncoderWrapper's assembly (H264EncoderWrapper.csproj).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>The native encoder object; the stand-in keeps its encoder's id after the first 8 bytes.</summary>
[StructLayout(LayoutKind.Sequential, Size = 512)]
internal struct H264SimpleEncoder
{
}

internal partial class Module1
{
	private static readonly Dictionary<long, FfmpegH264Encoder> s_encoders = new Dictionary<long, FfmpegH264Encoder>();

	private static long s_lastEncoderId;

	internal static unsafe void* @new(ulong size)
	{
		IntPtr memory = Marshal.AllocHGlobal((IntPtr)(long)size);
		Marshal.Copy(new byte[size], 0, memory, (int)size);
		return (void*)memory;
	}

	internal static unsafe void delete(void* memory, ulong size)
	{
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	internal static unsafe void* DestroyEncoder(H264SimpleEncoder* encoder, uint flags)
	{
		EncoderDestruct(encoder);
		if ((flags & 1u) != 0u)
		{
			delete((void*)encoder, 512ul);
		}
		return (void*)encoder;
	}

	internal static unsafe H264SimpleEncoder* EncoderConstruct(H264SimpleEncoder* encoder, int buffers, int width, int height, bool monochrome)
	{
		lock (s_encoders)
		{
			long id = ++s_lastEncoderId;
			((long*)encoder)[1] = id;
			s_encoders[id] = new FfmpegH264Encoder(buffers, width, height, monochrome);
		}
		return encoder;
	}

	internal static unsafe void EncoderDestruct(H264SimpleEncoder* encoder)
	{
		FfmpegH264Encoder instance;
		lock (s_encoders)
		{
			long id = ((long*)encoder)[1];
			if (!s_encoders.TryGetValue(id, out instance))
			{
				return;
			}
			s_encoders.Remove(id);
		}
		instance.Stop();
	}

	private static unsafe FfmpegH264Encoder Find(H264SimpleEncoder* encoder)
	{
		lock (s_encoders)
		{
			FfmpegH264Encoder instance;
			return encoder != null && s_encoders.TryGetValue(((long*)encoder)[1], out instance) ? instance : null;
		}
	}

	internal static unsafe int EncoderConfigure(H264SimpleEncoder* encoder, int bitrate, int keyInterval, int pFrameInterval, int frameRateN, int frameRateD, int profile)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance == null ? -1 : instance.Configure(bitrate, keyInterval, pFrameInterval, frameRateN, frameRateD, profile);
	}

	internal static unsafe int EncoderDeConfigure(H264SimpleEncoder* encoder)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance == null ? -1 : instance.DeConfigure();
	}

	internal static unsafe bool EncoderStart(H264SimpleEncoder* encoder)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance != null && instance.Start();
	}

	internal static unsafe bool EncoderStop(H264SimpleEncoder* encoder)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance != null && instance.Stop();
	}

	internal static unsafe int EncoderEncode(H264SimpleEncoder* encoder, byte* picture, int length, ulong stamp)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance == null ? -1 : instance.Encode(picture, length, stamp);
	}

	internal static unsafe bool EncoderResetCounters(H264SimpleEncoder* encoder)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance != null && instance.ResetCounters();
	}

	/// <summary>Waits up to timeout ms for an encoded picture; info gets its size and stamp.</summary>
	internal static unsafe bool EncoderGetFrameInfo(H264SimpleEncoder* encoder, int timeoutMilliseconds, ulong* info)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance != null && instance.PeekFrame(timeoutMilliseconds, info);
	}

	/// <summary>Takes the oldest encoded picture, copying it to destination (null drops it).</summary>
	internal static unsafe bool EncoderGetFrame(H264SimpleEncoder* encoder, byte* destination)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance != null && instance.TakeFrame(destination);
	}

	/// <summary>Fills the 7 counters of EncoderStatus and returns the free buffer count.</summary>
	internal static unsafe int EncoderGetStatus(H264SimpleEncoder* encoder, int* counters)
	{
		FfmpegH264Encoder instance = Find(encoder);
		return instance == null ? -1 : instance.GetStatus(counters);
	}

	/// <summary>One encoder: an ffmpeg/libx264 process fed through a ring of buffers.</summary>
	private sealed class FfmpegH264Encoder
	{
		private readonly int m_buffers;
		private readonly int m_width;
		private readonly int m_height;
		private readonly bool m_monochrome;
		private readonly object m_lock = new object();
		private readonly Queue<byte[]> m_input = new Queue<byte[]>();
		private readonly Queue<ulong> m_inputStamps = new Queue<ulong>();
		private readonly Queue<KeyValuePair<byte[], ulong>> m_output = new Queue<KeyValuePair<byte[], ulong>>();
		private readonly Stopwatch m_clock = Stopwatch.StartNew();
		private string m_arguments;
		private Process m_process;
		private Thread m_writer;
		private Thread m_reader;
		private int m_used;
		private int m_encoding;
		private long m_busySince;
		private long m_idleSince;
		private int[] m_counters = new int[7];
		private long m_totalBytes;

		public FfmpegH264Encoder(int buffers, int width, int height, bool monochrome)
		{
			m_buffers = buffers;
			m_width = width;
			m_height = height;
			m_monochrome = monochrome;
			ResetCounters();
		}

		private int PictureSize
		{
			get { return m_monochrome ? m_width * m_height : m_width * m_height * 3 / 2; }
		}

		public int Configure(int bitrate, int keyInterval, int pFrameInterval, int frameRateN, int frameRateD, int profile)
		{
			string profileName = profile == 66 ? "baseline" : profile == 77 ? "main" : "high";
			m_arguments = string.Format(CultureInfo.InvariantCulture,
				"-hide_banner -loglevel error -f rawvideo -pix_fmt {0} -s {1}x{2} -framerate {3}/{4} -i pipe:0 " +
				"-c:v libx264 -pix_fmt yuv420p -profile:v {5} -b:v {6}k -g {7} -tune zerolatency -bf {8} -x264-params aud=1 -f h264 pipe:1",
				m_monochrome ? "gray" : "nv12", m_width, m_height, frameRateN, frameRateD, profileName, bitrate, keyInterval, Math.Max(0, pFrameInterval - 1));
			return 0;
		}

		public int DeConfigure()
		{
			m_arguments = null;
			return 0;
		}

		public bool Start()
		{
			if (m_arguments == null || m_process != null)
			{
				return false;
			}
			var startInfo = new ProcessStartInfo("ffmpeg", m_arguments)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = false
			};
			try
			{
				m_process = Process.Start(startInfo);
			}
			catch (Exception)
			{
				m_process = null;
				return false;
			}
			m_writer = new Thread(WritePictures) { IsBackground = true };
			m_reader = new Thread(ReadStream) { IsBackground = true };
			m_writer.Start();
			m_reader.Start();
			return true;
		}

		public bool Stop()
		{
			Process process = m_process;
			if (process == null)
			{
				return true;
			}
			lock (m_lock)
			{
				m_input.Enqueue(null);
				Monitor.PulseAll(m_lock);
			}
			m_writer.Join();
			bool exited = process.WaitForExit(10000);
			m_reader.Join(10000);
			if (!exited)
			{
				process.Kill();
			}
			process.Dispose();
			m_process = null;
			return exited;
		}

		public unsafe int Encode(byte* picture, int length, ulong stamp)
		{
			if (length < PictureSize)
			{
				return -1;
			}
			lock (m_lock)
			{
				if (m_process == null || m_used >= m_buffers)
				{
					return -1;
				}
				var copy = new byte[PictureSize];
				Marshal.Copy((IntPtr)picture, copy, 0, copy.Length);
				m_used++;
				m_counters[4] = Math.Min(m_counters[4], m_used);
				m_counters[5] = Math.Max(m_counters[5], m_used);
				if (m_encoding++ == 0)
				{
					m_counters[2] += (int)(m_clock.ElapsedMilliseconds - m_idleSince);
					m_busySince = m_clock.ElapsedMilliseconds;
				}
				m_input.Enqueue(copy);
				m_inputStamps.Enqueue(stamp);
				Monitor.PulseAll(m_lock);
			}
			return 0;
		}

		public bool ResetCounters()
		{
			lock (m_lock)
			{
				m_counters = new int[] { 0, 0, 0, 0, int.MaxValue, 0, 0 };
				m_totalBytes = 0;
				m_idleSince = m_busySince = m_clock.ElapsedMilliseconds;
			}
			return true;
		}

		public unsafe bool PeekFrame(int timeoutMilliseconds, ulong* info)
		{
			lock (m_lock)
			{
				if (m_output.Count == 0 && timeoutMilliseconds > 0)
				{
					Monitor.Wait(m_lock, timeoutMilliseconds);
				}
				if (m_output.Count == 0)
				{
					return false;
				}
				if (info != null)
				{
					info[0] = (ulong)m_output.Peek().Key.Length;
					info[1] = m_output.Peek().Value;
				}
				return true;
			}
		}

		public unsafe bool TakeFrame(byte* destination)
		{
			lock (m_lock)
			{
				if (m_output.Count == 0)
				{
					return false;
				}
				byte[] frame = m_output.Dequeue().Key;
				if (destination != null)
				{
					Marshal.Copy(frame, 0, (IntPtr)destination, frame.Length);
				}
				else
				{
					m_counters[6]++;
				}
				m_used--;
				return true;
			}
		}

		public unsafe int GetStatus(int* counters)
		{
			lock (m_lock)
			{
				for (int i = 0; i < m_counters.Length; i++)
				{
					counters[i] = m_counters[i];
				}
				if (counters[4] == int.MaxValue)
				{
					counters[4] = 0;
				}
				counters[3] = (int)(m_totalBytes / 1024);
				return m_buffers - m_used;
			}
		}

		private void WritePictures()
		{
			Stream stdin = m_process.StandardInput.BaseStream;
			while (true)
			{
				byte[] picture;
				lock (m_lock)
				{
					while (m_input.Count == 0)
					{
						Monitor.Wait(m_lock);
					}
					picture = m_input.Dequeue();
				}
				if (picture == null)
				{
					break;
				}
				try
				{
					stdin.Write(picture, 0, picture.Length);
					stdin.Flush();
				}
				catch (IOException)
				{
					break;
				}
			}
			try
			{
				stdin.Close();
			}
			catch (IOException)
			{
			}
		}

		private void ReadStream()
		{
			Stream stdout = m_process.StandardOutput.BaseStream;
			var accessUnit = new MemoryStream();
			var chunk = new byte[65536];
			int zeros = 0;
			int startCodeLength = 0;
			int read;
			while ((read = stdout.Read(chunk, 0, chunk.Length)) > 0)
			{
				for (int i = 0; i < read; i++)
				{
					byte b = chunk[i];
					// An access unit delimiter (start code, NAL type 9) opens the next picture.
					if (startCodeLength > 0 && (b & 0x1F) == 9 && accessUnit.Length > startCodeLength)
					{
						Deliver(accessUnit.ToArray(), (int)accessUnit.Length - startCodeLength);
						var next = new MemoryStream();
						next.Write(new byte[] { 0, 0, 0, 1 }, 4 - startCodeLength, startCodeLength);
						accessUnit = next;
					}
					accessUnit.WriteByte(b);
					startCodeLength = b == 1 && zeros >= 2 ? Math.Min(zeros, 3) + 1 : 0;
					zeros = b == 0 ? zeros + 1 : 0;
				}
			}
			if (accessUnit.Length > 0)
			{
				Deliver(accessUnit.ToArray(), (int)accessUnit.Length);
			}
		}

		private void Deliver(byte[] data, int length)
		{
			var frame = new byte[length];
			Array.Copy(data, frame, length);
			lock (m_lock)
			{
				ulong stamp = m_inputStamps.Count > 0 ? m_inputStamps.Dequeue() : 0ul;
				m_output.Enqueue(new KeyValuePair<byte[], ulong>(frame, stamp));
				m_counters[0]++;
				m_totalBytes += length;
				if (--m_encoding == 0)
				{
					m_counters[1] += (int)(m_clock.ElapsedMilliseconds - m_busySince);
					m_idleSince = m_clock.ElapsedMilliseconds;
				}
				Monitor.PulseAll(m_lock);
			}
		}
	}
}
