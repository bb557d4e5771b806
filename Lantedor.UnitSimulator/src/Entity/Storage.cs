/*
 * Simulates a unit's recording storage as an in-memory map from video input number to its
 * StorageSequence list. The map is filled from the XML configuration at construction and changed
 * by recording start/stop and by device format. A search filters and sorts sequences into a result
 * list kept under a numeric session cookie, and replies hand that list out in pages until it is
 * drained and removed. Each list change goes through OnStorageSequencesModification, which sorts
 * and overlap-checks the list and then registers an RTSP playback source for that input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lantedor.MediaServer;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Entity
{
	public class Storage : Entity
	{
		/// <summary>
		/// Upper bound on sequences per reply. A smaller MaxResults in a request lowers it; a
		/// larger one is ignored.
		/// </summary>
		private const int MaxNumberOfResultsInReply = 2;
		public const string StorageProtocolDateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
		public const string StorageProtocolDateTimeFormatOld = "yyyy-MM-ddTHH:mm:ss.fff";
		public event EventHandler StorageStatusEventHandler;
		public event EventHandler StorageEnabledEventHandler;

		/// <summary>
		/// Search session counter. Each search takes the current value as its cookie and advances
		/// it, so cookies are distinct within one instance.
		/// </summary>
		private int m_nextCookieValue = 1;
		private Dictionary<string, List<StorageSequence>> m_Results = new Dictionary<string, List<StorageSequence>>();               // Cookie value, List<StorageSequence>
		/// <summary>
		/// Inputs 1 to the configured count get a key at construction. AddStorageSequence and
		/// GenerateSequenceId index this map directly, so they rely on the key already existing.
		/// </summary>
		private Dictionary<int, List<StorageSequence>> m_SequencesDatabase = new Dictionary<int, List<StorageSequence>>();             // VideoInputNum, List<StorageSequence>

		public Storage(Unit unit, Logger logger) : base(0, unit)
		{
			// Empty handlers are subscribed so the Trigger methods can invoke the events without a
			// null check.
			StorageStatusEventHandler += (s, a) => { };
			StorageEnabledEventHandler += (s, a) => { };
			Logger = logger;
			InitializeSequences();
		}

		/// <summary>
		/// Continues a search session with its next page, capping the page size the same way a new
		/// search does. An unknown or already drained session id makes the results lookup throw,
		/// and the catch logs it. The status is OK for a non-empty body and NoContent otherwise.
		/// </summary>
		public void OnNextResultsCommand(StorageCommand storageCommand)
		{
			string bodyResponse = "";

			try
			{
				var nextResultsRequest = new NextResultsRequest();
				nextResultsRequest.Load(storageCommand.Content);

				int maxResults = MaxNumberOfResultsInReply;
				if (nextResultsRequest.MaxResults != null)
					if (nextResultsRequest.MaxResults < MaxNumberOfResultsInReply)
						maxResults = (int)nextResultsRequest.MaxResults;

				BuildSequenceSearchReply(nextResultsRequest.SearchSessionId, maxResults, out bodyResponse);
			}
			catch (Exception e)
			{
				Logger.Error(e.ToString());
				var reply = new SequenceSearchReply();
				reply.Save(ref bodyResponse);
			}

			storageCommand.Context.Response.Status = (bodyResponse.Length > 0) ? Common.Http.HttpResponseStatusCodes.OK : Common.Http.HttpResponseStatusCodes.NoContent;
			storageCommand.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, bodyResponse);
			storageCommand.Context.Close();
		}

		public void OnSequenceSearchCommand(StorageCommand storageCommand)
		{
			string bodyResponse = "";

			try
			{
				// The cookie is taken before parsing, so a request that fails to parse still uses
				// up a value.
				int cookieValue = m_nextCookieValue++;
				string cookie = cookieValue.ToString();

				// Parse json request
				var sequenceSearchRequest = new SequenceSearchRequest();
				sequenceSearchRequest.Load(storageCommand.Content);

				// Perform the search
				PerformSearch(cookie, sequenceSearchRequest);

				int maxResults = MaxNumberOfResultsInReply;
				if (sequenceSearchRequest.MaxResults != null)
					if (sequenceSearchRequest.MaxResults < MaxNumberOfResultsInReply)
						maxResults = (int)sequenceSearchRequest.MaxResults;

				BuildSequenceSearchReply(cookie, maxResults, out bodyResponse);
			}
			catch (Exception e)
			{
				Logger.Error(e.ToString());
				var reply = new SequenceSearchReply();
				reply.Save(ref bodyResponse);
			}

			storageCommand.Context.Response.Status = bodyResponse.Length > 0 ? HttpResponseStatusCodes.OK : HttpResponseStatusCodes.NoContent;
			storageCommand.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, bodyResponse + "\r\n\r\n");
			storageCommand.Context.Close();
		}

		/// <summary>
		/// Starting an input that is already Started does nothing; otherwise a new open sequence is
		/// added. Playback is not re-registered here; that happens when recording stops.
		/// </summary>
		public void OnStartRecording(VideoInput videoInput)
		{
			if (videoInput.RecState == VideoInput.RecordingState.Started)
			{
				return;
			}

			videoInput.RecState = VideoInput.RecordingState.Started;

			AddSequence(videoInput);
		}

		public void OnStopRecording(VideoInput videoInput)
		{
			if (videoInput.RecState == VideoInput.RecordingState.Stopped)
			{
				return;
			}

			var inputNum = videoInput.EntityNbr;
			// The state is set to Stopped before the search, so it changes even when no open
			// sequence is found; in that case only the Fatal log reports the problem.
			videoInput.RecState = VideoInput.RecordingState.Stopped;

			// The open sequence is the first one for this input whose HasEnded is false. Stamping
			// its EndTime with UTC now closes it, and the list is then revalidated and
			// re-registered for playback.
			StorageSequence recSeq = null;
			if (m_SequencesDatabase.ContainsKey(inputNum))
			{
				recSeq = m_SequencesDatabase[inputNum].FirstOrDefault(seq => !seq.HasEnded);
			}

			if (recSeq != null)
			{
				recSeq.EndTime = DateTime.UtcNow;
				OnStorageSequencesModification(recSeq.VideoInputNum, m_SequencesDatabase[inputNum]);
				Logger.Info($"VideoInput.{videoInput.EntityNbr}: Recording stopped (seqId= {recSeq.SequenceId}; storageId={recSeq.StorageId}) at {recSeq.EndTime}");
				return;
			}
			Logger.Fatal($"VideoInput.{videoInput.EntityNbr}: Recording stopped, but could not find any existing sequence to end it");
		}

		public void StopStorage()
		{
			m_SequencesDatabase.Clear();
			m_Results.Clear();
		}

		public void TriggerStatusEvent(string status, string reason)
		{
			EventHandler o = StorageStatusEventHandler;
			o.Invoke(m_unit, new StorageStatusEventArgs(status, reason));
		}

		public void TriggerEnabledEvent(string state)
		{
			EventHandler o = StorageEnabledEventHandler;
			o.Invoke(m_unit, new StorageEnabledEventArgs(state));
		}

		/// <summary>
		/// Sorts the list in place with StorageSequence's default comparison, then checks
		/// neighbouring pairs only. A pair overlaps when the first ends after the second starts: a
		/// sequence ending at 10:05 followed by one starting at 10:00 is reported, while an end
		/// equal to the next start passes. All overlapping pairs go into one exception message.
		/// </summary>
		private static void SortAndValidateSequences(List<StorageSequence> sequencesDatabase)
		{
			// sort based on start time
			sequencesDatabase.Sort();

			// check if sequences are overlapped
			var overlappedSequences = new List<Tuple<StorageSequence, StorageSequence>>();
			for (var i = 0; i < sequencesDatabase.Count - 1; i++)
			{
				var firstSeq = sequencesDatabase[i];
				var secondSeq = sequencesDatabase[i + 1];

				if (firstSeq.EndTime > secondSeq.StartTime)
				{
					overlappedSequences.Add(new Tuple<StorageSequence, StorageSequence>(firstSeq, secondSeq));
				}
			}

			// trigger an error
			if (overlappedSequences.Any())
			{
				var errorStr = new StringBuilder("Storage sequences not valid:")
					.AppendLine();

				foreach (var sequencesPair in overlappedSequences)
				{
					errorStr.AppendLine($"Sequences {sequencesPair.Item1.SequenceId} and {sequencesPair.Item2.SequenceId} overlap");
				}

				throw new Exception(errorStr.ToString());
			}
		}

		/// <summary>
		/// Removes every sequence on the given device id across all inputs, then re-registers
		/// playback once for each input that lost sequences. If nothing matches, nothing is removed
		/// and the log reports 0.
		/// </summary>
		public void FormatStorageDevice(int id)
		{
			// Gather the inputs affected by format
			var affectedInputsList = m_SequencesDatabase.SelectMany(x =>
				x.Value.Where(seq => seq.StorageId == id))
				.Select(seq => seq.VideoInputNum);

			var affectedInputsSet = new HashSet<int>(affectedInputsList.ToList());

			// Delete all sequences that matches the deviceId of the sequences
			int sequencesRemovedCount = 0;
			affectedInputsSet.ForEach(inputNum =>
			{
				sequencesRemovedCount += m_SequencesDatabase[inputNum].RemoveAll(seq => seq.StorageId == id);
			});

			// Remove playback engine for every affected input
			foreach (var inputNum in affectedInputsSet)
			{
				OnStorageSequencesModification(inputNum, m_SequencesDatabase[inputNum]);
			}

			Logger.Info($"Storage.Device.{id} have been formatted and {sequencesRemovedCount} sequences have been removed");
		}

		/// <summary>
		/// Takes the smaller of maxResults and the remaining count from the front of the session's
		/// list and removes those items. With five results and maxResults 2, successive calls
		/// return 2, 2 and 1, with MoreResults true, true, false. After the last page, the session
		/// is removed.
		/// </summary>
		private void BuildSequenceSearchReply(string cookie, int maxResults, out string answerBody)
		{
			answerBody = "";
			var reply = new SequenceSearchReply();
			reply.SequenceList = new List<StorageSequence>();
			var results = m_Results[cookie];

			int count = maxResults;
			if (count > results.Count)
				count = results.Count;

			for (int i = 0; i < count; i++)
			{
				reply.SequenceList.Add(results[i]);
			}
			results.RemoveRange(0, count);

			var moreResults = results.Count > 0;

			reply.SearchSessionId = cookie;
			reply.MoreResults = moreResults;
			reply.Save(ref answerBody);

			if (!moreResults)
				m_Results.Remove(cookie);
		}

		/// <summary>
		/// Gives every input an empty list even when it has no sequences, and gives configured
		/// sequences ids 1..n on storage 1. A time that fails to parse is rethrown here, uncaught,
		/// so it escapes the constructor.
		/// </summary>
		private void InitializeSequences()
		{
			var inputCount = m_unit.XMLConfig.GetVideoInputCount();
			for (var videoInput = 1; videoInput <= inputCount; videoInput++)
			{
				//Add sequences to database
				var storageSeqCount = m_unit.XMLConfig.GetStorageSequenceCount(videoInput);

				if (!m_SequencesDatabase.ContainsKey(videoInput))
				{
					m_SequencesDatabase.Add(videoInput, new List<StorageSequence>());
				}
				if (storageSeqCount > 0)
				{
					for (var seq = 1; seq <= storageSeqCount; seq++)
					{
						var sequence = StorageSequence.Create(videoInput, seq, 1);
						try
						{
							var startTime = DateTime.Parse(m_unit.XMLConfig.GetStorageSequenceStartTime(videoInput, seq));
							sequence.StartTime = startTime.ToUniversalTime();
							var endTime = DateTime.Parse(m_unit.XMLConfig.GetStorageSequenceEndTime(videoInput, seq));
							sequence.EndTime = endTime.ToUniversalTime();
							sequence.RtspMethod = m_unit.XMLConfig.GetStorageCustomRtspQueryMethod(videoInput, seq);
							sequence.RtspParams = m_unit.XMLConfig.GetStorageCustomRtspQueryParams(videoInput, seq);
						}
						catch (Exception e)
						{
							throw new Exception("Storage sequence not valid: Time format", e);
						}

						AddStorageSequence(videoInput, sequence);
					}

					// all new sequences have been added, sort sequences and add playback engine
					OnStorageSequencesModification(videoInput, m_SequencesDatabase[videoInput]);
				}
			}
		}

		/// <summary>
		/// Serves the input's configured storage file at /Storage/{input} on the unit's RTSP port.
		/// Files larger than 52428800 bytes use G64PlaybackMediaSource and smaller ones the
		/// Optimized variant. If the file is missing, FileInfo.Length throws and the caller catches
		/// it.
		/// </summary>
		private void RegisterSequencesForPlayback(int videoInput, List<StorageSequence> mediaSourceSequences)
		{
			// Create a playback media source from the newly generated file
			var rtspPath = string.Format("/Storage/{0}", videoInput);
			var codec = m_unit.XMLConfig.GetStorageCodec(videoInput);
			var fileName = m_unit.XMLConfig.GetStorageFile(videoInput, codec);
			var fi = new System.IO.FileInfo(fileName);

			IMediaSource playbackMediaSource;
			if (fi.Length > 52428800) // 50MB
			{
				playbackMediaSource = new G64PlaybackMediaSource(rtspPath, fileName, Unit.MasterDispatcher, mediaSourceSequences);
			}
			else
			{
				playbackMediaSource = new G64PlaybackMediaSourceOptimized(rtspPath, fileName, Unit.MasterDispatcher, mediaSourceSequences);
			}
			playbackMediaSource.FrameRate = 30;

			// Register the media source with the RTSP media server
			m_unit.RegisterRTSPSource((ushort)m_unit.UnitConfig.RtspPort, playbackMediaSource);
		}

		/// <summary>
		/// A sort, overlap or file error skips playback registration for this input. The error is
		/// logged as Fatal and not rethrown, so the caller carries on.
		/// </summary>
		private void OnStorageSequencesModification(int videoInputNum, List<StorageSequence> sequences)
		{
			try
			{
				SortAndValidateSequences(sequences);

				RegisterSequencesForPlayback(videoInputNum, sequences);
			}
			catch (Exception e)
			{
				Logger.Fatal($"Failed to handle newly added sequences. Details: {Environment.NewLine}{e}");
			}
		}

		private void AddSequence(VideoInput videoInput)
		{
			var inputNum = videoInput.EntityNbr;
			var seqId = GenerateSequenceId(inputNum);

			var storageSequence = StorageSequence.Create(inputNum, seqId, videoInput.StorageDeviceNum);

			AddStorageSequence(inputNum, storageSequence);
			Logger.Info($"VideoInput.{videoInput.EntityNbr}: Recording started (seqId={storageSequence.SequenceId}; storageId={storageSequence.StorageId}) at {storageSequence.StartTime}");
		}

		private void AddStorageSequence(int videoInputNum, StorageSequence storageSequence)
		{
			m_SequencesDatabase[videoInputNum].Add(storageSequence);
		}

		/// <summary>
		/// The next id is the list size plus one; for example, 3 stored sequences give id 4.
		/// </summary>
		private int GenerateSequenceId(int videoInputNum)
		{
			return m_SequencesDatabase[videoInputNum].Count + 1;
		}

		/// <summary>
		/// Gathers the sequences of the requested inputs, or of all inputs when the set is null;
		/// requested numbers with no entry add nothing. A sequence is kept when its interval meets
		/// the window, boundaries included: for 10:00 to 11:00, a sequence ending exactly at 10:00
		/// is kept and one ending at 09:59 is not. A missing StartTime or EndTime leaves that side
		/// open. The results are sorted by StartTime and stored under the cookie.
		/// </summary>
		private void PerformSearch(string cookie, SequenceSearchRequest sequenceSearchRequest)
		{
			var searchResults = new List<StorageSequence>();

			// Search all the results
			List<StorageSequence> allSequences = null;
			if (sequenceSearchRequest.VideoInputNum == null)
			{
				// This means we wants all cameras
				allSequences = m_SequencesDatabase.SelectMany(i => i.Value).ToList();
			}
			else
			{
				allSequences = m_SequencesDatabase.Where(i => sequenceSearchRequest.VideoInputNum.Contains(i.Key))
					.SelectMany(i => i.Value).ToList();
			}

			foreach (var sequence in allSequences)
			{
				var valid = true;

				if (sequenceSearchRequest.StartTime != null)
				{
					DateTime start = (DateTime)sequenceSearchRequest.StartTime;

					if (sequence.EndTime < start)
						valid = false;
				}

				if (sequenceSearchRequest.EndTime != null)
				{
					DateTime end = (DateTime)sequenceSearchRequest.EndTime;

					if (sequence.StartTime > end)
						valid = false;
				}

				if (valid)
				{
					searchResults.Add(sequence);
				}
			}

			// sort all the results by start time
			searchResults.Sort((a, b) =>
			{
				return a.StartTime.CompareTo(b.StartTime);
			});

			m_Results.Add(cookie.ToString(), searchResults);
		}
	}
	public class StorageEnabledEventArgs : EventArgs
	{
		public string State;

		public StorageEnabledEventArgs(string state)
		{
			State = state;
		}
	}

	public class StorageStatusEventArgs : EventArgs
	{
		public string Status;
		public string Reason;

		public StorageStatusEventArgs(string status, string reason)
		{
			Status = status;
			Reason = reason;
		}
	}
}
