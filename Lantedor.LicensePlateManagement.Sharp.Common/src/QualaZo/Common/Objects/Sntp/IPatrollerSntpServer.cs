using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

[assembly: ContractNamespace("http://lantedor.com", ClrNamespace = "QualaZo.Common.Objects.PlateReader.Service.Interface")]

namespace QualaZo.Common.Objects.Sntp
{
    /// <summary>
    /// Allows you to make a SNTP call to the Patroller.
    /// </summary>
    [ServiceContract(Namespace = "http://lantedor.com", Name = "PatrollerSntpService")]
    public interface IPatrollerSntpServer
    {
        /// <summary>
        /// Gets the server date time.
        /// This command is based on Microsoft's native command. For more information, refer to the following link.
        /// http://msdn.microsoft.com/en-us/library/aa383081(VS.85).aspx
        /// The return value is serialized in binary to be smaller than SOAP.
        /// </summary>
        [OperationContract]
        DateTime GetServerDateTime();
    }
}
