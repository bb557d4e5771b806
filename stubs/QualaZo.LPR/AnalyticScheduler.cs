// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the scheduler of one analytic (such as
// "State Name" or "Vehicle Class"), created by PlateReader through ClassFactory<IAnalyticScheduler> with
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

        private sealed class AnalyticResult : SchedulerResult<CustomField>, IAnalyticResult
        {
            public AnalyticResult(object asyncState) : base(asyncState, CustomField.NotProcessedCustomField)
            {
            }

            public CustomField CustomField => Value;
        }
    }
}
