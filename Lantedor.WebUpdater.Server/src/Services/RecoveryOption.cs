/*
 * Pairs a service recovery action with the delay before it runs. Both values are fixed once
 * constructed.
 */
using System;

namespace Lantedor.WebUpdater.Services
{
    internal sealed class RecoveryOption
    {
        public ServiceControllerHelper.ActionType Action { get; private set; }

        public TimeSpan Delay { get; private set; }

        public RecoveryOption(ServiceControllerHelper.ActionType action, TimeSpan delay)
        {
            Action = action;
            Delay = delay;
        }
    }
}
