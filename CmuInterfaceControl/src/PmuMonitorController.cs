using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public struct PmuMonitorPowerUpReason
    {
        public byte PowerGoodFail { get; internal set; }
        public byte PowerFailReason { get; internal set; }
        public byte ResetFlags { get; internal set; }
    }

    public class PmuMonitorController : Controller
    {
        /// <summary>
        /// Gets the voltages and currents data.
        /// </summary>
        public PmuMonitorVoltagesAndCurrents GetVoltagesAndCurrents()
        {
            var response = Get(new PmuMonitorGetVoltagesAndCurrentsMessage());
            var reply = new PmuMonitorGetVoltagesAndCurrentsReply(response);
            return reply.VoltagesAndCurrents;
        }

        /// <summary>
        /// Gets the pmu monitor general info.
        /// </summary>
        public PmuMonitorPlatformFlags GetPlatformFlags()
        {
            var response = Get(new PmuMonitorGetPlatformFlagsMessage());
            var reply = new PmuMonitorGetPlatformFlagsReply(response);
            return reply.PlatformFlags;
        }

        /// <summary>
        /// Gets the many flags indicating why the PMU powered up.
        /// </summary>
        public PmuMonitorPowerUp GetPowerUpInfo()
        {
            var response = Get(new PmuMonitorGetPwrupMessage());
            var reply = new PmuMonitorGetPwrupReply(response);
            return reply.PwrupInfo;
        }

        /// <summary>
        /// Gets the singular fields indicating why the PMU powered up.
        /// </summary>
        public PmuMonitorPowerUpReason GetPowerUpReason()
        {
            var reasons = new PmuMonitorPowerUpReason();
            var pwrup = GetPowerUpInfo();
            reasons.PowerFailReason = (byte)((pwrup.PowerUpInfo & 0x7f0000) >> 16);
            reasons.PowerGoodFail = BitPosition(pwrup.PowerUpInfo & 0x00ffff);
            reasons.ResetFlags = BitPosition(pwrup.PowerUpInfo & 0x70000000);

            return reasons;
        }
        /// <summary>
        /// Gets the uptime
        /// </summary>
        public PmuMonitorUptime GetUptime()
        {
            var response = Get(new PmuMonitorGetUptimeMessage());
            var reply = new PmuMonitorGetUptimeReply(response);
            return reply.Uptime;
        }
        /// <summary>
        /// Converts a uint with one bit set to the position of that bit in little-endian format.
        /// Example: BitPosition(0x80000000) == 31
        /// </summary>
        private static byte BitPosition(uint v)
        {
            int pos = ((v & 0xaaaaaaaa) != 0) ? 1 : 0;
            if ((v & 0xffff0000) != 0) pos |= 16;
            if ((v & 0xff00ff00) != 0) pos |= 8;
            if ((v & 0xf0f0f0f0) != 0) pos |= 4;
            if ((v & 0xcccccccc) != 0) pos |= 2;

            return (byte)pos;
        }
    }
}
