/*
 * Holds the settings for an analytic container: a configuration scope, a read strategy type, a
 * logger, an agent count, feature switches, a log directory and analytic keys. Each is a plain
 * settable property with no default and no validation.
 */
using System.Collections.Generic;

using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface.ReadStrategy;

namespace QualaZo.LPR.Interface 
{
    public class AnalyticContainerConfiguration : IAnalyticContainerConfiguration
    {
        #region Properties
        public string ConfigScope { get; set; }

        public StrategyType StrategyType { get; set; }

        public ILog Log { get; set; }

        public int NumberOfAgents { get; set; }

        public bool MakeRecognition { get; set; }

        public bool StateProvinceReading { get; set; }

        public bool CalculateConfidenceScore { get; set; }

        public string LogDirectory { get; set; }

        public IReadOnlyList<string> AnalyticKeys { get; set; }
        #endregion
    }
}
