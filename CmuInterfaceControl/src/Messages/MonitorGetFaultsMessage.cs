/*
 * Builds the faults request through MonitorMessage and gives it an empty payload.
 */
namespace CmuInterfaceControl.Messages
{
    public class MonitorGetFaultsMessage : MonitorMessage
    {
        public MonitorGetFaultsMessage()
            : base( CommandType.Faults )
        {
            CreatePayload();
        }
    }
}
