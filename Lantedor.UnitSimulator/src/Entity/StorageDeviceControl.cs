/*
 * Handles storage control HTTP commands for a simulated unit. It dispatches on command type,
 * formats the device, and answers 200 with a plain-text body before closing the context.
 */
#region "Using Directives"

using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using System;

#endregion //"Using Directives

namespace Lantedor.UnitSimulator.Entity
{

    public class StorageDeviceControl
    {
        public Storage m_storage;
        public Unit m_unit;

        public StorageDeviceControl(Unit unit, Storage storage)
        {
            m_unit = unit;
            m_storage = storage;
        }

        /// <summary>
        /// Any exception from FormatStorageDevice propagates to OnHandleCommand.
        /// </summary>
        public bool OnFormatStorageCommand(StorageDeviceControlCommand cmd, out String bodyResponse)
        {
            bodyResponse = String.Empty;
            m_storage.FormatStorageDevice(cmd.DeviceNum);
            return true;
        }

        public bool OnHandleCommand(StorageDeviceControlCommand cmd)
        {
            bool isSuccess = false;
            string responseText = "";
            try
            {
                // Any type other than FormatStorage leaves isSuccess false and the body empty.
                switch (cmd.Type)
                {
                    case StorageDeviceControlCommand.CommandType.FormatStorage:
                        isSuccess = OnFormatStorageCommand(cmd, out responseText);
                        break;
                }
            }
            catch (Exception)
            {
                // The body becomes a saved SequenceSearchReply, and the method returns false.
                SequenceSearchReply sequenceSearchReply = new SequenceSearchReply();
                sequenceSearchReply.Save(ref responseText);
            }

			// By default, respond we are OK
			cmd.Context.Response.Status = HttpResponseStatusCodes.OK;

            cmd.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, responseText);
            cmd.Context.Close();

            return isSuccess;
        }
    }
}
