/*
 * Base for the device-specific controllers: each serializes a message, sends it through the shared
 * driver singleton and checks the reply. Get returns the raw reply bytes after rejecting a nack,
 * while Set requires an ack that echoes the request's class and type.
 */
using System;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class Controller
    {
        /// <summary>
        /// Every controller instance holds the same singleton, so all of them share one driver
        /// connection.
        /// </summary>
        internal readonly CmuDriverAccess CmuDriverAccess;

        public Controller()
        {
            CmuDriverAccess = CmuDriverAccess.GetInstance();
        }

        public byte[] Get(McuTarget mcuTarget, CommMessage inputMessage)
        {
            byte[] inputData = inputMessage.GetBytes();
            byte[] outputData;
            CmuDriverAccess.SendMessage(mcuTarget, inputData, out outputData);

            if (AckNackMessageBase.IsNack(outputData))
            {
                throw new Exception("Nack received");
            }

            return outputData;
        }

        public byte[] Get(CommMessage inputMessage)
        {
            byte[] inputData = inputMessage.GetBytes();
            byte[] outputData;
            // Any PmuCommMessage is routed to the Pmu target; every other message goes to the Cmu
            // target.
            McuTarget mcu = inputMessage is PmuCommMessage ? McuTarget.Pmu : McuTarget.Cmu;
            CmuDriverAccess.SendMessage(mcu, inputData, out outputData);

            if (AckNackMessageBase.IsNack(outputData))
            {
                throw new Exception("Nack received");
            }

            return outputData;
        }

        public void Set(CommMessage inputMessage)
        {
            byte[] inputData = inputMessage.GetBytes();
            byte[] outputData;
            // Unlike Get, Set also routes FirmwareUpdateStartMessage to the Pmu target.
            McuTarget mcu = (inputMessage is PmuCommMessage) || (inputMessage is FirmwareUpdateStartMessage) ? McuTarget.Pmu : McuTarget.Cmu;
            CmuDriverAccess.SendMessage(mcu, inputData, out outputData);

            // An ack that answers a different class or type counts as not acknowledged and throws,
            // just as a nack does.
            AckNackReply ack = new AckNackReply(outputData, inputMessage);
            if (!ack.IsAcknowledged)
            {
                throw new Exception("Nack received");
            }
        }
    }
}
