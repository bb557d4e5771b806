/*
 * The failure actions a service gets after it is started: three actions (first, second and
 * subsequent failures), each with its delay in milliseconds, given to sc.exe failure.
 */
using System.Globalization;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class RecoveryInstructions
    {
        public enum Action
        {
            None,
            Restart,
            RunBatchFile,
            Reboot
        }

        private readonly Action[] m_actions;
        private readonly int[] m_delays;

        public RecoveryInstructions(Action firstAction, int firstDelay, Action secondAction, int secondDelay, Action subsequentAction, int subsequentDelay)
        {
            m_actions = new[] { firstAction, secondAction, subsequentAction };
            m_delays = new[] { firstDelay, secondDelay, subsequentDelay };
        }

        /// <summary>
        /// The sc.exe failure arguments, for example: failure "SharpHal" reset= 86400 actions= restart/30000/restart/30000/run/300000
        /// </summary>
        public string ToScArguments(string serviceName)
        {
            var actions = new string[m_actions.Length];
            for (int i = 0; i < m_actions.Length; i++)
            {
                actions[i] = ToScAction(m_actions[i]) + "/" + m_delays[i].ToString(CultureInfo.InvariantCulture);
            }

            return string.Format("failure \"{0}\" reset= 86400 actions= {1}", serviceName, string.Join("/", actions));
        }

        private static string ToScAction(Action action)
        {
            switch (action)
            {
                case Action.Restart:
                    return "restart";
                case Action.RunBatchFile:
                    return "run";
                case Action.Reboot:
                    return "reboot";
                default:
                    return "none";
            }
        }
    }
}
