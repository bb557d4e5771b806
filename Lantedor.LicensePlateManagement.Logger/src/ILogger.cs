/*
 * Declares a WCF service contract for a logging service: callers insert entries, query them
 * through an asynchronous Begin/End pair, manage named sources, export or delete records and apply
 * a syslog configuration. Only members marked as operations are exposed to remote callers.
 * Extending IDisposable lets implementations release resources.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.Logger
{
    [ServiceContract]
    public interface ILogger : IDisposable
    {
        [OperationContract]
        void InsertLog(LogEntry entry);

        /// <summary>
        /// With AsyncPattern, WCF exposes BeginSelect and EndSelect as a single Select operation.
        /// EndSelect must receive the IAsyncResult returned here.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSelect(SearchCriteria searchCriteria, AsyncCallback callback, object asyncState);

        /// <summary>
        /// This needs no attribute, because WCF pairs it with BeginSelect by name.
        /// </summary>
        Collection<LogEntry> EndSelect(IAsyncResult result);

        /// <summary>
        /// This has no OperationContract, so it is not part of the service contract.
        /// </summary>
        Task<Collection<LogEntry>> SelectAsync(SearchCriteria searchCriteria);

        [OperationContract]
        void RegisterSource(string sourceName);

        [OperationContract]
        void RegisterSourceIfNecessary(string sourceName, bool isActive);

        [OperationContract]
        void UnregisterSource(string sourceName);

        [OperationContract]
        void UpdateSource(string sourceName, TimeSpan activeTimeSpan);

        [OperationContract]
        void ExportToFile(SearchCriteria searchCriteria, string filePath);

        [OperationContract]
        Collection<Source> GetSources();

        [OperationContract]
        bool IsSourceActive(string sourceName);

        [OperationContract(Name = "DeleteAllRecords", IsOneWay = false)]
        ulong DeleteAllRecords();

        [OperationContract]
        void Reset();

        [OperationContract(Name = "ConfigureLogger", IsOneWay = false)]
        bool ConfigureLogger(SyslogConfiguration config);

        [OperationContract(Name = "GetSpaceTaken", IsOneWay = false)]
        long GetSpaceTaken();
    }
}
