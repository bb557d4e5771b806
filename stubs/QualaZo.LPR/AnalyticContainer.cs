// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the analytic container and its factory,
// created by PlateReader through ClassFactory<IAnalyticContainerFactory>. The container holds one LPR
// scheduler (agents, engine settings) and gives each camera a launcher that reads its frames.
using System;
using System.Collections.Generic;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal sealed class AnalyticContainerFactory : IAnalyticContainerFactory
    {
        public IAnalyticContainer Create(IAnalyticContainerConfiguration configuration)
        {
            return new AnalyticContainer(configuration);
        }
    }

    internal sealed class AnalyticContainer : IAnalyticContainer
    {
        private readonly IAnalyticContainerConfiguration m_configuration;
        private readonly LprScheduler m_scheduler;
        private readonly List<AnalyticLauncher> m_launchers = new List<AnalyticLauncher>();

        public AnalyticContainer(IAnalyticContainerConfiguration configuration)
        {
            m_configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_scheduler = new LprScheduler(configuration.NumberOfAgents)
            {
                ConfigScope = configuration.ConfigScope,
                LogDirectory = configuration.LogDirectory,
            };
            configuration.Log?.LogInformation("LPR", "LPR stand-in: plates are read from the sidecar text files of the images in " + PlateRecognizer.GetImageDirectory());
        }

        public ILprScheduler LprScheduler => m_scheduler;

        public IAnalyticLauncher GetLauncher(int cameraId, string cameraName)
        {
            var launcher = new AnalyticLauncher(m_scheduler, cameraId, cameraName, m_configuration.AnalyticKeys, m_configuration.Log);
            lock (m_launchers)
            {
                m_launchers.Add(launcher);
            }
            return launcher;
        }

        /// <summary>
        /// Every config scope can be split in lanes: the stand-in reads the plates of each named region.
        /// </summary>
        public bool IsMultiLaneSupportedForConfig(string configScope)
        {
            return true;
        }

        public void LogDiagnosticOnDeadlock()
        {
            m_scheduler.LogDiagnosticOnDeadlock();
            lock (m_launchers)
            {
                m_launchers.ForEach(l => l.LogDiagnosticOnDeadlock());
            }
        }

        public void Dispose()
        {
            lock (m_launchers)
            {
                m_launchers.ForEach(l => l.Dispose());
                m_launchers.Clear();
            }
            m_scheduler.Dispose();
        }
    }
}
