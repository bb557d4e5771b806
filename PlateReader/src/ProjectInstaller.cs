/*
 * Registers the Windows service for installation. It runs under the local system account with no
 * credentials, starts automatically, and adds both installers together.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceInstaller m_serviceInstaller;
        private ServiceProcessInstaller m_serviceProcessInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            m_serviceProcessInstaller = new ServiceProcessInstaller();
            m_serviceInstaller = new ServiceInstaller();

            // 
            // m_serviceProcessInstaller
            // 
            m_serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            m_serviceProcessInstaller.Password = null;
            m_serviceProcessInstaller.Username = null;

            // 
            // m_serviceInstaller
            // 
            m_serviceInstaller.Description = "Captures images and extracts license plate metadata.";
            m_serviceInstaller.DisplayName = "Lantedor Sharp - Plate Reader";
            m_serviceInstaller.ServiceName = "LantedorPlateReader";
            m_serviceInstaller.StartType = ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new Installer[]
            {
                m_serviceProcessInstaller,
                m_serviceInstaller
            });
        }
    }
}
