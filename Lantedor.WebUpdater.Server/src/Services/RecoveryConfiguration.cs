/*
 * Holds three service recovery steps, for the first failure, the second and any later one, which
 * are built only through its two factory methods.
 */
using System;

namespace Lantedor.WebUpdater.Services
{
    internal sealed class RecoveryConfiguration
    {
        public RecoveryOption RecoveryAfterFirstFailure { get; private set; }

        public RecoveryOption RecoveryAfterOtherFailures { get; private set; }

        public RecoveryOption RecoveryAfterSecondFailure { get; private set; }

        /// <summary>
        /// The private constructor leaves the two static factories as the only way to create
        /// instances.
        /// </summary>
        private RecoveryConfiguration(RecoveryOption afterFirstFailure, RecoveryOption afterSecondFailure, RecoveryOption afterOtherFailures)
        {
            RecoveryAfterFirstFailure = afterFirstFailure;
            RecoveryAfterSecondFailure = afterSecondFailure;
            RecoveryAfterOtherFailures = afterOtherFailures;
        }

        public static RecoveryConfiguration GetConfigurationWithNoActions()
        {
            // One shared option with no action and zero delay fills all three slots.
            RecoveryOption withNoAction = new RecoveryOption(ServiceControllerHelper.ActionType.None, TimeSpan.Zero);
            return new RecoveryConfiguration(withNoAction, withNoAction, withNoAction);
        }

        /// <summary>
        /// Resolves the default recovery.
        /// </summary>
        /// <returns>The default recovery.</returns>
        public static RecoveryConfiguration GetDefaultServiceRecovery()
        {
            //Default recovery is to restart the service twice after 30 seconds and then reboot after 60 seconds.
            RecoveryOption firstRetry = new RecoveryOption(ServiceControllerHelper.ActionType.Restart, TimeSpan.FromSeconds(30));
            RecoveryOption secondRetry = new RecoveryOption(ServiceControllerHelper.ActionType.Restart, TimeSpan.FromSeconds(30));
            RecoveryOption otherRetry = new RecoveryOption(ServiceControllerHelper.ActionType.Reboot, TimeSpan.FromSeconds(60));

            return new RecoveryConfiguration(firstRetry, secondRetry, otherRetry);
        }
    }
}
