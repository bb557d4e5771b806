using System.Collections.Generic;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;
using QualaZo.LPR.Interface.ReadStrategy;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    internal class AnalyticContainerConfiguration : IAnalyticContainerConfiguration
    {
        /// <summary>
        ///  Section in the configuration service, essentially the name of the section under "PlateReader.<scope>"
        /// </summary>
        public string ConfigScope { get; set; }

        /// <summary>
        /// Plate decoding algorithm to use (in the current plate reader, the type will be always Decoding)
        /// </summary>
        public StrategyType StrategyType { get; set; }

        /// <summary>
        /// Sink for logging
        /// </summary>
        public ILog Log { get; set; }

        /// <summary>
        /// Number of parallel analytics (LPR, Vehicle Analytics)
        /// </summary>
        public int NumberOfAgents { get; set; }

        /// <summary>
        /// Enables License plate recognition
        /// </summary>
        public bool MakeRecognition { get; set; }

        /// <summary>
        /// Enables state/province reading
        /// </summary>
        public bool StateProvinceReading { get; set; }

        /// <summary>
        /// Enables confidence score calculations
        /// </summary>
        public bool CalculateConfidenceScore { get; set; }

        /// <summary>
        /// Diagnostic logging bank
        /// </summary>
        public string LogDirectory { get; set; }

        /// <summary>
        /// Keys of all analytics available to be used
        /// </summary>
        public IReadOnlyList<string> AnalyticKeys { get; set; }
    }
}
