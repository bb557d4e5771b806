/*
 * Declares a generic get/return pool contract with resizing and clearing, plus an integer-id
 * interface.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    public interface IProvidable
    {
        int UniqueId { get; }
    }

    public interface IProvider<T>
    {
        int Count { get; }

        void Return(T obj);

        T Get();

        void SetSize(int size);

        void Clear();
    }
}
