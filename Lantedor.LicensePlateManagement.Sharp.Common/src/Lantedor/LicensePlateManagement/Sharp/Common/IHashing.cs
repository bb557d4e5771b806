/*
 * Hashes text with a salt and returns the result as a string.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common
{
    public interface IHashing
    {
        string ComputeSHAHash(string text, string salt);
    }
}
