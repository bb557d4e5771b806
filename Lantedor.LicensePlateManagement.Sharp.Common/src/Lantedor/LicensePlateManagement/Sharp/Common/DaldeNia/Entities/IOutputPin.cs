/*
 * Output pin, known only by its name.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities
{
    public interface IOutputPin
	{
		string Name { get; }
	}
}
