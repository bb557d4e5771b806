/*
 * Disables a Windows Task Scheduler task by name through the TaskScheduler wrapper. When the task
 * is not found, it does nothing beyond writing a trace log.
 */
using System;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc;
using QualaZo.Tools.Cuistot.Common.Logging;
using MediatR;
using Microsoft.Win32.TaskScheduler;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Misc
{
    public class DisableScheduledTaskHandler : RequestHandler<DisableScheduledTaskRequest>
    {
        private readonly ILog m_log;

        public DisableScheduledTaskHandler(ILogger logger)
        {
            m_log = logger.GetLog(nameof(DisableScheduledTaskHandler));
        }

        protected override void Handle(DisableScheduledTaskRequest request)
        {
            // A null or an empty name both throw ArgumentNullException before any scheduler
            // connection is opened.
            if (string.IsNullOrEmpty(request.TaskName))
            {
                throw new ArgumentNullException(nameof(request.TaskName), "Task name cannot be empty.");
            }

            // Disposing the service releases its connection to the scheduler once the change is
            // saved.
            using (var taskService = new TaskService())
            {
                var task = taskService.GetTask(request.TaskName);

                if (task != null)
                {
                    m_log.Trace($"DisableScheduledTask. taskName='{request.TaskName}'.");
                    task.Definition.Settings.Enabled = false;
                    // Setting Enabled only changes the in-memory definition; RegisterChanges
                    // writes it back, and without it the task stays enabled.
                    task.RegisterChanges();
                }
                else
                {
                    m_log.Trace($"DisableScheduledTask. taskName='{request.TaskName}' not found, therefore not disabled.");
                }
            }
        }
    }
}
