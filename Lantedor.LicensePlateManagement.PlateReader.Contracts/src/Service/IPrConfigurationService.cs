using System.ServiceModel;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Data;

namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.Service
{
    [ServiceContract(Namespace = "http://www.lantedor.com/QualaZo", Name = "ConfigurationService")]
    public interface IPrConfigurationService
    {
        [OperationContract(Name = "SayHello")]
        PrHello SayHello();

        /// <summary>
        /// Loads the specified extension
        /// </summary>
        /// <returns>True if the extension was loaded, False if another extension is already loaded</returns>
        [OperationContract(Name = "LoadExtension")]
        bool LoadExtension(string name, string version);
    }
}
