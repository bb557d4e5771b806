/*
 * String constants naming the default CORS policy and the default authorization security policy.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Constants
{
    public class AuthorizationConstants
    {
        public class Cors
        {
            public const string DefaultPolicy = "DefaultPolicy";
        }

        public class SecurityPolicies
        {
            public const string Default = "Default";
        }
    }
}
