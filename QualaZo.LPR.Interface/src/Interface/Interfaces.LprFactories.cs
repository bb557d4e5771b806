/*
 * Declares factories for a processing scheduler sized by agent count, analytic containers built
 * from a configuration, plate extractors, and single analytics chosen by config scope and key.
 */
namespace QualaZo.LPR.Interface
{
    public interface ILprFactory
    {
        IProcessingScheduler CreateProcessingScheduler(int numberOfAgents);
        IAnalyticContainer CreateAnalyticContainer(IAnalyticContainerConfiguration configuration);
        IPlateExtractor CreatePlateExtractor();
    }

    public interface IAnalyticContainerFactory
    {
        IAnalyticContainer Create(IAnalyticContainerConfiguration configuration);
    }

    public interface IAnalyticInteropFactory
    {
        IAnalytic Create(string configScope, string analyticKey);
    }
}
