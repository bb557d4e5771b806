using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    /// <summary>   Provides access to the system monitor functions. </summary>
    public class MonitorController : Controller
    {
        /// <summary>   Gets the fault flags. </summary>
        /// <returns>   The fault flags. </returns>
        public MonitorFaultFlags GetFaultFlags()
        {
            var response = Get(new MonitorGetFaultsMessage());
            var reply = new MonitorGetFaultsReply(response);
            return reply.Faults;
        }
        
        public MonitorTemperatures GetTemperatures()
        {
            var response = Get(new MonitorGetTemperaturesMessage());
            var reply = new MonitorGetTemperaturesReply(response);
            return reply.Temperatures;
        }

        public MonitorVoltagesAndCurrents GetVoltagesAndCurrents()
        {
            var response = Get(new MonitorGetVoltagesAndCurrentsMessage());
            var reply = new MonitorGetVoltagesAndCurrentsReply(response);
            return reply.VoltagesAndCurrents;
        }
    }
}
