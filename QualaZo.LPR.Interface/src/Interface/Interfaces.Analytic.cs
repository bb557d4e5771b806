using System;
using System.Collections.Generic;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// An analytic that processes the arguments of a frame.
    /// </summary>
    public interface IAnalytic : IDisposable
    {
        CustomField Process(AnalyticArguments lprArguments);
        string ConfigScope { get; }
        void ChangeConfigScope(string configScope);
    }

    /// <summary>
    /// Holds the analytics and gives a launcher for each camera.
    /// </summary>
    public interface IAnalyticContainer : IDisposable
    {
        IAnalyticLauncher GetLauncher(int cameraId, string cameraName);
        ILprScheduler LprScheduler { get; }
        bool IsMultiLaneSupportedForConfig(string configScope);
        void LogDiagnosticOnDeadlock();
    }

    /// <summary>
    /// The configuration used to create an analytic container.
    /// </summary>
    public interface IAnalyticContainerConfiguration
    {
        string ConfigScope { get; }
        StrategyType StrategyType { get; }
        ILog Log { get; }
        int NumberOfAgents { get; }
        bool MakeRecognition { get; }
        bool StateProvinceReading { get; }
        bool CalculateConfidenceScore { get; }
        string LogDirectory { get; }
        IReadOnlyList<string> AnalyticKeys { get; }
    }

    /// <summary>
    /// Launches the analytics of one camera.
    /// </summary>
    public interface IAnalyticLauncher : IDisposable
    {
        void Analyze(LprArguments args, object asyncState);
        void ConfigureRelativeMotion(CameraOrientation cameraOrientation, IPlateInfoAssociatedImageFetcher imageFetcher);
        void ConfigureSpeedEstimation(SpeedEstimationInitializationParameters initializationParameters);
        void LogDiagnosticOnDeadlock();

        event EventHandler<FrameAnalyticsEventArgs> FrameAnalyticsDone;
        event EventHandler<VehicleAnalyticsEventArgs> VehicleAnalyticsDone;
        event EventHandler<ResultWithAsyncState<RelinquishReason>> ObjectRelinquished;

        IMultiReadStrategy ReadStrategy { get; }
        int MinimumQueueLength { get; }
        bool HasRoom { get; }
        bool IsProcessingQueueFull { get; }
    }

    /// <summary>
    /// Selects the plates on which an analytic is run.
    /// </summary>
    public interface IAnalyticPlateObjectSelector
    {
        List<StrategyEntry> SelectPlatesObjectForAnalytic(StrategyEntry bestRead, IReadOnlyList<StrategyEntry> reads, int maxNumberToSelect);
    }
}
