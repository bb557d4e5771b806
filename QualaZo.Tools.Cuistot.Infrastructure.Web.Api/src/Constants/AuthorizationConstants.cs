namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Constants
{
    /// <summary>
    /// Authorization definitions.
    /// </summary>
    public class AuthorizationConstants
    {
        /// <summary>
        /// CORS definition.
        /// </summary>
        public class Cors
        {
            /// <summary>
            /// The name of the allowing everything policy
            /// </summary>
            public const string DefaultPolicy = nameof(DefaultPolicy);
        }

        /// <summary>
        /// Security definition.
        /// </summary>
        public class SecurityPolicies
        {
            /// <summary>
            /// The name of the default security scheme.
            /// </summary>
            public const string Default = "Default";
        }
    }
}
