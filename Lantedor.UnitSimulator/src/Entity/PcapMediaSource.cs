/*
 * Replays a packet capture file as a live stream, keeping the original spacing between packets.
 * Opening the file takes the first packet's source, destination and protocol as the conversation
 * to replay, and only non-empty UDP packets of that exact direction are sent. The CCR timer drives
 * the replay: each OnCcrTimer call sends every packet due now, then schedules itself for the gap
 * to the next packet, stopping after one pass at the end of the file. The session description
 * comes from an .sdp file beside the capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Lantedor.Concurrency.Tools;
using Lantedor.Memory;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.UnitSimulator.Utilities;
using Lantedor.Video.IO;
using Microsoft.Ccr.Core;
using PcapReader;
using PcapReader.Headers;
using Lantedor.MediaServer;

namespace Lantedor.UnitSimulator.Entity
{
	public class PcapMediaSource : IMediaSource
	{
		 #region Fields

		private static uint s_sourceIdMgr = 1;
		private readonly string DEFAULT_SDP = "";
		private readonly string m_pcapFilePath;
		private readonly string m_sdpFilePath;
		private Lantedor.Concurrency.Tools.ICcrTimer m_ccrTimer;

		private readonly string m_rtspUrlPath;
		private readonly uint m_sourceId;
		private DispatcherQueue m_ccrQueue;
		private bool m_disposed;
		private bool m_fEndReached;
		private PcapFile m_pcapFile;
		private bool m_isRunning;
		private MemoryBufferPool m_memoryBufferPool;
		private IEnumerator<PcapPacket> m_packetEnumerator;
		/// <summary>
		/// Declared with new, hiding an inherited member of the same name.
		/// </summary>
		private new Port<DateTime> TimerPort { get; set; }

		private object m_internalLock = new object();

		private string m_sessionDescription;
		private Random m_randomNumberGenerator;
		private IpConversation m_ipConversation;
		/// <summary>
		/// Limits the missing-file message box to one showing until a read succeeds again.
		/// </summary>
		private bool m_isFileNotFound;

		/// <summary>
		/// Incremented on every Start; timer calls scheduled for an earlier run are ignored.
		/// </summary>
		private int m_timerGeneration;

		#endregion

		#region Properties

		public override string ContentBaseUrlPath
		{
			get
			{
				return m_rtspUrlPath;
			}
		}

		public override int FrameRate { get; set; }

		/// <summary>
		/// Reads the .sdp file once and caches its text; on a missing folder or file it shows an
		/// error once and falls back to DEFAULT_SDP. Because only non-empty text counts as cached,
		/// an empty result is retried on every read.
		/// </summary>
		public override string MediaDescription
		{
			get
			{
				if (string.IsNullOrEmpty(m_sessionDescription))
				{
					try
					{
						using (StreamReader sdpFileReader = File.OpenText(m_sdpFilePath))
						{
							String sdpDescription = sdpFileReader.ReadToEnd();
							m_sessionDescription = sdpDescription;
							m_isFileNotFound = false;
						}
					}
					catch (DirectoryNotFoundException)
					{
						if (!m_isFileNotFound)
						{
							m_isFileNotFound = true;
							MessageBox.Show(@"Cannot retrieve PCAP file at path: " + m_pcapFilePath, "Media File Missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
					catch (FileNotFoundException)
					{
						if (!m_isFileNotFound)
						{
							m_isFileNotFound = true;
							MessageBox.Show(@"Cannot retrieve PCAP file at path: " + m_pcapFilePath, "Media File Missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
					catch (ArgumentNullException)
					{
						// No .sdp path was derived from the capture path; DEFAULT_SDP is used below.
					}

					if (string.IsNullOrEmpty(m_sessionDescription))
					{
						m_sessionDescription = DEFAULT_SDP;
					}
				}
				return m_sessionDescription;
			}
		}

		#endregion

		#region Constructor / Disposer

		public PcapMediaSource(string rtspUrlPath, string filePath, Dispatcher masterDispatcher)
		{
			// The first source gets id 1; the id only names the dispatcher queue.
			m_sourceId = s_sourceIdMgr++;
			m_rtspUrlPath = rtspUrlPath;
			m_pcapFilePath = filePath;
			m_fEndReached = false;

			// For a capture at cam.pcap the description is read from cam.sdp; paths not ending in
			// .pcap leave m_sdpFilePath unset.
			string vFileExtension = ".pcap";
			// SDP file path is the pcap file path without the .pcap at its end
			if (m_pcapFilePath.EndsWith(vFileExtension))
			{
				m_sdpFilePath = m_pcapFilePath.Remove(m_pcapFilePath.Length - vFileExtension.Length, vFileExtension.Length);
				m_sdpFilePath += @".sdp";
			}

			m_ccrQueue = new DispatcherQueue("PcapMediaSourceQueue #" + m_sourceId, masterDispatcher);
			m_isRunning = false;
			m_ccrTimer = CcrTimer.CreateTimer(m_ccrQueue, masterDispatcher, CcrTimer.CcrTimerType.Wait);
			m_memoryBufferPool = new MemoryBufferPool("PcapMediaSource");
			m_randomNumberGenerator = new Random();
		}

		public override void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the timer, queue, buffer pool and packet enumerator once; repeated calls only
		/// set m_disposed again.
		/// </summary>
		private void Dispose(bool disposing)
		{
			lock (m_internalLock)
			{
				if (!m_disposed)
				{
					if (disposing)
					{
						if (m_ccrTimer != null)
						{
							m_ccrTimer.Dispose();
							m_ccrTimer = null;
						}

						if (m_ccrQueue != null)
						{
							m_ccrQueue.Dispose();
							m_ccrQueue = null;
						}

						if (m_memoryBufferPool != null)
						{
							m_memoryBufferPool.Dispose();
							m_memoryBufferPool = null;
						}
						if (m_packetEnumerator != null)
						{
							m_packetEnumerator.Dispose();
						}

						if (m_pcapFile != null)
						{
							m_pcapFile.Dispose();
							m_pcapFile = null;
						}
					}
				}
				m_disposed = true;
			}
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// Sends every packet that is due now and schedules the next call for the capture time gap
		/// to the following packet. Example: packets stamped 0.000, 0.000 and 0.040 s send the
		/// first two in one call and then wait 40 ms.
		/// </summary>
		private void OnCcrTimer(int generation)
		{
			lock (m_internalLock)
			{
				if (!m_isRunning || generation != m_timerGeneration)
					return;

				PcapPacket currentPacket = m_packetEnumerator.Current;
				TimeSpan deltaTime = TimeSpan.Zero;
				// A zero gap means the next packet was captured at the same instant, so it is
				// handled in the same pass instead of through the timer.
				while (deltaTime.Equals(TimeSpan.Zero))
				{
					/* The delta time between 2 packets can never be inferior to 0.
					* If so, it means it is the time to send the packet=> send the packet IMMEDIATELY
					*/

					// Check IPHeaders Selected
					var packetHeader = currentPacket.NetworkPacketHeaders;
					bool istIpHeader = true;
					if (packetHeader.Protocol == IpHeader.IpProtocol.Unknown)
					{
						istIpHeader = false;
					}
					// Only non-empty UDP packets going from the recorded source to the recorded
					// destination are sent; replies and other traffic in the capture are skipped
					// but still timed.
					if (istIpHeader &&
						 packetHeader.Source.Equals(m_ipConversation.Source) &&
						 packetHeader.Destination.Equals(m_ipConversation.Destination) &&
						 currentPacket.NetworkPacketDataSize > 0 &&
						 packetHeader.Protocol == IpHeader.IpProtocol.UDP)
					{
						SendPacket(currentPacket);
					}

					PcapPacket nextPacket = null;
					// At the end of the capture the gap becomes TimeSpan.MaxValue to leave the
					// loop, and m_fEndReached prevents any further scheduling, so the replay does
					// not loop.
					if (!m_packetEnumerator.MoveNext())
					{
						deltaTime = TimeSpan.MaxValue;
						m_fEndReached = true;
					}
					else
					{
						nextPacket = m_packetEnumerator.Current;
						deltaTime = nextPacket.PcapHeader.Timestamp - currentPacket.PcapHeader.Timestamp;
					}

					// Each packet is disposed as soon as it has been sent or skipped, returning
					// its buffer to the pool.
					currentPacket.Dispose();
					currentPacket = nextPacket;

					nextPacket = null;
				}

				if (currentPacket != null)
				{
					currentPacket = null;
				}

				if (m_ccrTimer != null && !m_fEndReached)
				{
					ScheduleTimer(deltaTime);
				}
			}
		}

		private void SendPacket(PcapPacket packet)
		{
			// Sends the raw network payload of the packet, not a rebuilt RTP packet, so sequence
			// numbers and timestamps are the recorded ones.
			Send(new NetworkPacketMediaBuffer(packet.NetworkPacketData, packet.NetworkPacketDataSize));
		}

		#endregion

		#region Call from RTSP Server

		/// <summary>
		/// Opens the capture from its start and sends the first packets after 10 ms; m_fEndReached
		/// is cleared so a finished replay can be started again.
		/// </summary>
		public override void Start()
		{
			lock (m_internalLock)
			{
				OpenFile();

				m_isRunning = true;

				double fps = FrameRate;
				m_timerGeneration++;
				ScheduleTimer(new TimeSpan(0, 0, 0, 0, 10));
				m_fEndReached = false;
			}
		}

		/// <summary>
		/// Clears the running flag under the same lock as OnCcrTimer, so a pending timer call that
		/// runs later returns without sending.
		/// </summary>
		public override void Stop()
		{
			lock (m_internalLock)
			{
				m_isRunning = false;

				if (m_pcapFile != null)
				{
					m_pcapFile.Dispose();
					m_pcapFile = null;
				}

				if (m_memoryBufferPool != null)
				{
					m_memoryBufferPool.Dispose();
					m_memoryBufferPool = null;
				}
				if (m_packetEnumerator != null)
				{
					m_packetEnumerator.Dispose();
					m_packetEnumerator = null;
				}
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Schedules OnCcrTimer for the current run only; the call is dropped if Start ran again.
		/// </summary>
		private void ScheduleTimer(TimeSpan delay)
		{
			int generation = m_timerGeneration;
			m_ccrTimer.EnqueueTimer(delay, time => OnCcrTimer(generation));
		}

		/// <summary>
		/// Creates a fresh buffer pool and reopens the capture, then records the first packet's
		/// addresses and protocol as the conversation to replay; the capture must contain at least
		/// one packet.
		/// </summary>
		private void OpenFile()
		{
			if (m_pcapFile != null)
			{
				m_pcapFile.Dispose();
				m_pcapFile = null;
			}

			if (m_memoryBufferPool != null)
			{
				m_memoryBufferPool.Dispose();
				m_memoryBufferPool = new MemoryBufferPool("PcapMediaSource");
			}
			else
			{
				m_memoryBufferPool = new MemoryBufferPool("PcapMediaSource");
			}

			m_pcapFile = new PcapFile(m_pcapFilePath, m_memoryBufferPool);

			SetEnumeratorAtBeginningOfFile();

			m_ipConversation = new IpConversation(m_packetEnumerator.Current.NetworkPacketHeaders.Source,
																		  m_packetEnumerator.Current.NetworkPacketHeaders.Destination,
																		  m_packetEnumerator.Current.NetworkPacketHeaders.Protocol);
		}

		/// <summary>
		/// Disposes any previous enumerator and positions a new one on the first packet, which
		/// OnCcrTimer treats as current.
		/// </summary>
		private void SetEnumeratorAtBeginningOfFile()
		{
			if (m_packetEnumerator != null)
			{
				m_packetEnumerator.Dispose();
			}

			m_packetEnumerator = m_pcapFile.Packets.GetEnumerator();
			m_packetEnumerator.MoveNext();
		}

		#endregion
	}
}
