using QualaZo.Common.Utilities.Factory;

namespace QualaZo.LPR.Interface
{
    public static class LicenseCheck
    {
        // Function no longer cares about exceptions. Exception policy to deal with is in the factory.
        public static bool IsLicenseValid()
        {
            var checker = ClassFactory<ILicenseChecker>.Create("QualaZo.LPR.dll", null);
            if (checker == null)
            {
                //should not happen if dll is kept in same dir
                return false;
            }
            return checker.IsValid();
        }
    }
}
