/*
 * Declares a Begin/End asynchronous contract for running one analytic, and the result handle that
 * reports its processing state and produced custom field.
 */
using System;

namespace QualaZo.LPR.Interface
{
    public interface IAnalyticResult : IAsyncResult, IDisposable
    {
        ProcessResultState State { get; }
        CustomField CustomField { get; }
    }

    public interface IAnalyticScheduler : IProcessingScheduler
    {
        IAnalyticResult BeginAnalytic(AnalyticArguments analyticArguments, AsyncCallback asyncCallback, object asyncState);
        CustomField EndAnalytic(IAnalyticResult lprResult);
    }
}
