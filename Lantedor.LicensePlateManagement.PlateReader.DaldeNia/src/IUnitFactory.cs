using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia
{
    public interface IUnitFactory
    {
        IUnit CreateUnitFromPlateReader();
    }
}
