using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared
{
    /// <summary>
    /// This interface represents the callbacks the Updater must use to notify the client application.
    /// This interface is for the Updater's use only. 
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor.example/", CallbackContract = typeof(IApplicationServiceCallback))]
    public interface IApplicationService
    {
        /// <summary>
        /// Notifies the client application that the Updater just finished updating, restarting or reocnfiguring one or multiple 
        /// applications (identified by their host). If <paramref name="targetContexts"/> is null, then 
        /// we assume applications on all the client's hosts were impacted by the update.
        /// </summary>
        /// <param name="targetContexts"></param>
        [OperationContract(IsOneWay = true)]
        void NotifyUpdateResult(IEnumerable<TargetContext> targetContexts);

        /// <summary>
        /// Notifies client application that a new update is available. 
        /// </summary>
        /// <param name="update"></param>
        [OperationContract(IsOneWay = true)]
        void NotifyUpdateAvailability(Update update);

        /// <summary>
        /// Notifies the client of a host's connectivity status.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="connected"></param>
        [OperationContract(IsOneWay = true)]
        void NotifyHostConnectivity(Host host, bool connected);

        /// <summary>
        /// Asks the updater service to shutdown immediately.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Shutdown();
    }

    /// <summary>
    /// This interface represents the callbacks the client application must implement in order to handle notifications sent by the Updater.
    /// This interface is for the client's use only. 
    /// Although, after the Updater applies a patch (i.e. replace binaries and start the application(s)), the Updater will eventually need to see
    /// the version of the underlying application. This will be achieved thanks to a property in the <see cref="IUpdaterCallback"/> interface.
    /// 
    /// For instance, the Patroller application must bind its AssemblyVersion to the version of bin\Lantedor.Sharp.Membership.dll. Of course, other binaries could 
    /// have been considered but due to some legacy constraints in PatrollerApp (e.g. can't change the way the binaries are organized), it was easier to use Lantedor.Sharp.Membership.dll. 
    /// After, the actual Patroller gets upgraded (i.e. replace Lantedor.Sharp.Membership.dll), Updater can retrieve the Patroller's version by checking in Lantedor.Sharp.Membership.dll.
    /// </summary>
    public interface IApplicationServiceCallback
    {
        /// <summary>
        /// Instructs the client application to apply the provided update file.
        /// Once the update ends, the client application is expected to call back the method <see cref="IApplicationService.NotifyUpdateResult"/>
        /// </summary>
        /// <param name="contextId"></param>
        /// <param name="clients"></param>
        [OperationContract(IsOneWay = true)]
        void ApplyUpdate(Guid contextId, IEnumerable<Host> clients);


        /// <summary>
        /// Instructs the client application to rollback any update that was previously applied.
        /// Once the rollback ends, the client application is expected to call back the method <see cref="IApplicationService.NotifyUpdateResult"/>
        /// </summary>
        /// <param name="hosts"></param>
        /// <param name="applicationType"></param>
        [OperationContract(IsOneWay = true)]
        void RollbackUpdate(IEnumerable<Host> hosts, ApplicationType applicationType);
    }
}
