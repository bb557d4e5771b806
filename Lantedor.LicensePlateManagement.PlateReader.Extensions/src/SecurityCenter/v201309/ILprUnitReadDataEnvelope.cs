using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309
{
    /// <summary>
    /// A basic wrapper class that contains an <see cref="LprUnitReadData"/>
    /// </summary>
    public interface ILprUnitReadDataEnvelope : IReferenceCounterWithFinalAction
    {
        /// <summary>
        /// Gets the underlying <see cref="LprUnitReadData"/>
        /// </summary>
        LprUnitReadData LprUnitReadData{get;}
    }
}
