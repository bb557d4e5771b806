using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Provider;
using System;

namespace Lantedor.Updater.Shared.Runtime
{
    /// <summary>
    /// The host handler will provide support to handler a host such as a sharp or a patroller.
    /// </summary>
    public interface IHostHandler : IDisposable
    {
        /// <summary>
        /// Get the curent host this handler takes care of.
        /// </summary>
        Host CurrentHost { get; }

        /// <summary>
        /// Apply a certain update to the supported application.
        /// </summary>
        /// <param name="update">the update object</param>
        /// <returns>the result of the update</returns>
        Result InjectUpdate(Update update);

        /// <summary>
        /// Get the type of application this handler is targeted at.
        /// </summary>
        Type SupportedApplication { get; }

        /// <summary>
        /// Occurs when InitiateConnection is called this event is called once the service receives his host description in order to handle the provider. UpdaterService needs the host to handle.
        /// MainApp, AdditionalApp1, AdditionalApp2
        /// </summary>
        /// <param name="mainApplication"> for now the mainapp will only be Patroller instance. Additional apps are to be determined.</param>
        /// <param name="additionalApplications">additional applications that run on the host.</param>
        void HandleGreetings(Application mainApplication, Application[] additionalApplications);
        
        /// <summary>
        /// Handles service CloseConnection.
        /// UpdaterService needs the host to handle the firmwareProvider rollback when connection asked to close.
        /// </summary>
        void HandleGoodbye();

        /// <summary>
        /// Occurs when the current host is changed
        /// </summary>
        event EventHandler<EventArgs> CurrentHostChanged;
        /// <summary>
        /// Send the status notification to the hosts
        /// </summary>
        /// <param name="notification"></param>
        void SendNotification(ProviderStatusNotification notification);
    }
}
