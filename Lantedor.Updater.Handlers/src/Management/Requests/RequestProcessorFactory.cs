/*
 * Maps each supported request type to one processor instance, all built in the constructor over
 * the same shared context, and returns that instance whenever a request of that type comes in, so
 * one processor serves every request of its type for the factory's lifetime. Disposing the factory
 * disposes every processor and then the context, which the factory treats as its own even though
 * it is passed in.
 */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Management.Requests
{
    internal sealed class RequestProcessorFactory : IDisposable
    {
        /// <summary>
        /// Keyed by the exact runtime type of the request, with exactly one processor per key.
        /// </summary>
        private readonly IDictionary<Type, RequestProcessor> m_availableProcessors;
        private readonly RequestProcessorContext m_context;
        private bool m_disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestProcessorFactory"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public RequestProcessorFactory(RequestProcessorContext context)
        {
            m_context = context;
            // The four processors receive the same context object, so a host, proxy or inventory
            // cache set through it by one processor is seen by the others.
            m_availableProcessors = new Dictionary<Type, RequestProcessor>
                                        {
                                            { typeof(InventoryRequest), new InventoryRequestProcessor(m_context) },
                                            { typeof(SynchronizationRequest), new SynchronizationRequestProcessor(m_context) },
                                            { typeof(RollbackRequest), new RollbackRequestProcessor(m_context) },
                                            { typeof(UpdateRequest), new UpdateRequestProcessor(m_context) }
                                        };
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Gets the processor for the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The request processor.</returns>
        public RequestProcessor Get(MobileSharpRequest request)
        {
            // Lookup uses the exact runtime type, so a subclass of a registered request type does
            // not match; an unregistered type makes the dictionary indexer throw
            // KeyNotFoundException, which the scheduler's worker catches, logs and treats as a
            // finished request.
            return m_availableProcessors[request.GetType()];
        }

        private void Dispose(bool disposing)
        {
            // A second Dispose call returns here and does nothing.
            if (m_disposed)
                return;

            m_disposed = true;

            if (!disposing)
                return;

            // Each processor stops its ping timer in its own Dispose, so no ping is sent after the
            // factory is gone.
            foreach (RequestProcessor requestProcessor in m_availableProcessors.Values)
            {
                requestProcessor.Dispose();
            }

            m_availableProcessors.Clear();
            // The context is disposed only after the processors that use it, which also disposes
            // its download manager.
            m_context.Dispose();
        }
    }
}
