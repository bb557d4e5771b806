using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Interfaces
{
    /// <summary>
    /// Exposes a service that could schedule recipe downloads
    /// and executions
    /// </summary>
    public interface IScheduleAwaiterService
    {
        void Add(Guid id, DateTimeOffset downloadTime, DateTimeOffset executionTime);
        bool Delete(Guid id);
        bool SetActive(Guid id);
        bool Update(Guid id, DateTimeOffset downloadTime, DateTimeOffset executionTime);
        Task<Guid> WaitNextScheduleAsync(CancellationToken externalCancellationToken);
    }
}
