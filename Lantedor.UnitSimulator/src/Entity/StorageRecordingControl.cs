/*
 * Handles recording control commands for the unit's video inputs. OnHandleCommand dispatches by
 * command type, and each handler finds the input by its entity number. For start or stop it
 * forwards the input to Storage, then every handler answers with the input's current recording
 * state. When no input matches, a handler returns false with an empty body, and an empty body
 * yields a NoContent status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Http.Commands;

namespace Lantedor.UnitSimulator.Entity
{
	public class StorageRecordingControl
	{
		private readonly List<VideoInput> m_videoInputs;
		private Unit m_unit;
		public Storage Storage { get; private set; }

		public StorageRecordingControl(Unit unit, Storage storage)
		{
			m_unit = unit;
			Storage = storage;
			// The input list is read from the unit only once, here.
			m_videoInputs = m_unit.VideoInputs;
		}

		/// <summary>
		/// The boolean goes back to the caller, while the status and body are set here in every
		/// case.
		/// </summary>
		public bool OnHandleCommand(StorageRecordingControlCommand cmd)
		{
			bool result = false;
			string bodyResponse = "";

			try
			{
				// A command type outside the three cases leaves the result false and the body
				// empty.
				switch (cmd.Type)
				{
					case StorageRecordingControlCommand.CommandType.RecordingState:
						result = OnRecordingStateCommand(cmd, out bodyResponse);
						break;
					case StorageRecordingControlCommand.CommandType.StartRecording:
						result = OnStartRecordingCommand(cmd, out bodyResponse);
						break;
					case StorageRecordingControlCommand.CommandType.StopRecording:
						result = OnStopRecordingCommand(cmd, out bodyResponse);
						break;
				}
			}
			catch (Exception)
			{
				var reply = new SequenceSearchReply();
				reply.Save(ref bodyResponse);
			}

			cmd.Context.Response.Status = (bodyResponse.Length > 0) ? Common.Http.HttpResponseStatusCodes.OK : Common.Http.HttpResponseStatusCodes.NoContent;
			cmd.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, bodyResponse);
			// Not closed here: the unit answers 400 on a false result, and the server closes.

			return result;
		}

		public bool OnRecordingStateCommand(StorageRecordingControlCommand cmd, out string bodyResponse)
		{
			bodyResponse = string.Empty;

			var videoInput = m_videoInputs.FirstOrDefault(item => item.EntityNbr == cmd.InputNum);

			if (videoInput == null)
			{
				return false;
			}

			bodyResponse = BuildRecordingStateResponse(videoInput);

			return true;
		}

		public bool OnStartRecordingCommand(StorageRecordingControlCommand cmd, out string bodyResponse)
		{
			bodyResponse = string.Empty;

			var videoInput = m_videoInputs.FirstOrDefault(item => item.EntityNbr == cmd.InputNum);

			if (videoInput == null)
			{
				return false;
			}

			Storage.OnStartRecording(videoInput);
			bodyResponse = BuildRecordingStateResponse(videoInput);

			return true;
		}

		public bool OnStopRecordingCommand(StorageRecordingControlCommand cmd, out string bodyResponse)
		{
			bodyResponse = string.Empty;

			var videoInput = m_videoInputs.FirstOrDefault(item => item.EntityNbr == cmd.InputNum);

			if (videoInput == null)
			{
				return false;
			}

			Storage.OnStopRecording(videoInput);
			bodyResponse = BuildRecordingStateResponse(videoInput);

			return true;
		}

		/// <summary>
		/// Every reply reports the RecordingState line, whatever the command was: input 3 gives
		/// "VideoInput.3.RecordingState=" followed by its RecState text.
		/// </summary>
		public static string BuildRecordingStateResponse(VideoInput videoInput)
		{
			return new RecordingResponse(videoInput.EntityNbr, StorageRecordingControlCommand.CommandType.RecordingState, videoInput.RecState.ToString()).ToString();
		}
	}

	/// <summary>
	/// Formats one line from the template VideoInput.{n}.{command}={value}, writing the command
	/// type by its enum name.
	/// </summary>
	public class RecordingResponse
	{
		private const string ResponseTemplate = "VideoInput.{0}.{1}={2}";
		private int InputNum;
		private StorageRecordingControlCommand.CommandType CommandType;
		private string Value;

		public RecordingResponse(int inputNum, StorageRecordingControlCommand.CommandType cmdType, string value)
		{
			InputNum = inputNum;
			CommandType = cmdType;
			Value = value;
		}

		public override string ToString()
		{
			return string.Format(ResponseTemplate, InputNum, CommandType, Value);
		}
	}
}
