// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the scheduler of one analytic (such as
// "State Name" or "Vehicle Class"), created by 071 through ClassFactory<IAnalyticScheduler> with
// (number of agents, config scope, analytic key, log). The stand-in has no such analytic: each
// result, computed on the scheduler's agents, holds the unknown value "-".
using System;
using System.Threading;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal sealed class AnalyticScheduler : ProcessingScheduler, IAnalyticScheduler
    {
        private readonly ILog m_log;

        public AnalyticScheduler(int numberOfAgents, string config, string analyticKey, ILog log) : base(numberOfAgents)
        {
            ConfigScope = config;
            AnalyticKey = analyticKey;
            m_log = log;
        }

        /// <summary>
        /// The number of agents is the only argument, as for every scheduler of this assembly
        /// (ClassFactory&lt;IProcessingScheduler&gt; may pick any of them).
        /// </summary>
        public AnalyticScheduler(int numberOfAgents) : this(numberOfAgents, null, null, null)
        {
        }

        public string ConfigScope { get; }

        public string AnalyticKey { get; }

        public IAnalyticResult BeginAnalytic(AnalyticArguments analyticArguments, AsyncCallback asyncCallback, object asyncState)
        {
            var result = new AnalyticResult(asyncState);
            Begin((job, agent) =>
            {
                result.Complete(CustomField.UnknownCustomField);
                return result.CustomField;
            }, job => result.Cancel(), job => asyncCallback?.Invoke(result), asyncState);
            return result;
        }

        public CustomField EndAnalytic(IAnalyticResult lprResult)
        {
            lprResult.AsyncWaitHandle.WaitOne();
            return lprResult.State == ProcessResultState.ProcessingCompleted ? lprResult.CustomField : CustomField.NotProcessedCustomField;
        }

        private sealed class AnalyticResult : IAnalyticResult
        {
            private readonly ManualResetEvent m_done = new ManualResetEvent(false);

            public AnalyticResult(object asyncState)
            {
                AsyncState = asyncState;
                State = ProcessResultState.WaitingInQueue;
                CustomField = CustomField.NotProcessedCustomField;
            }

            public ProcessResultState State { get; private set; }

            public CustomField CustomField { get; private set; }

            public object AsyncState { get; }

            public WaitHandle AsyncWaitHandle => m_done;

            public bool CompletedSynchronously => false;

            public bool IsCompleted => State == ProcessResultState.ProcessingCompleted || State == ProcessResultState.CancelledInQueue;

            public void Complete(CustomField customField)
            {
                CustomField = customField;
                State = ProcessResultState.ProcessingCompleted;
                m_done.Set();
            }

            public void Cancel()
            {
                State = ProcessResultState.CancelledInQueue;
                m_done.Set();
            }

            public void Dispose()
            {
                // The wait handle stays open: EndAnalytic may read the result after its callback.
            }
        }
    }
}
