/*
 * An update the application service was told is available.
 */
using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Shared.Communication.Services
{
    public sealed class UpdateAvailableEventArgs : EventArgs
    {
        public Update Update { get; private set; }

        public UpdateAvailableEventArgs(Update update)
        {
            Update = update;
        }
    }
}
