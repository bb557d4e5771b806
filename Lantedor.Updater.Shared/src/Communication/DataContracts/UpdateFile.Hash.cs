/*
 * Hash comparison of UpdateFile (SHA-512 hashes, compared byte by byte).
 */
namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    public sealed partial class UpdateFile
    {
        private static bool HashAreEquals(byte[] first, byte[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
            {
                return false;
            }

            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
