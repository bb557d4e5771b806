using System;
using System.IdentityModel.Tokens;
using System.Security.Claims;

namespace Lantedor.Security
{
    /// <summary>
    /// This class is used to hold the result of the on token validation to keep things alive, no matter the result.
    /// </summary>
	public class SecurityTokenValidationResult
    {
        // Public members
        public bool Success { get; private set; }
        public SecurityToken UserToken { get; private set; }
        public ClaimsIdentity UserIdentity { get; private set; }
        public string Error { get; private set; }
        public Exception CaughtException { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityTokenValidationResult"/> class.
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <exception cref="System.ArgumentNullException">ex</exception>
        public SecurityTokenValidationResult(Exception ex)
        {
            Guard.ArgumentNotNull(ex, "ex");            
            this.CaughtException = ex;
            this.Error = ex.Message;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityTokenValidationResult"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public SecurityTokenValidationResult(string error)
        {
            this.Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityTokenValidationResult"/> class.
        /// </summary>
        /// <param name="userToken">The user token.</param>
        /// <param name="userIdentity">The user identity.</param>
        private SecurityTokenValidationResult(SecurityToken userToken, ClaimsIdentity userIdentity)
        {
            this.Success = true;
            this.UserIdentity = userIdentity;
            this.UserToken = userToken;
        }

        /// <summary>
        /// Creates the success result.
        /// </summary>
        /// <param name="userToken">The user token.</param>
        /// <param name="identity">The identity.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">
        /// userToken
        /// or
        /// identity
        /// </exception>
        public static SecurityTokenValidationResult CreateSuccessResult(SecurityToken userToken, ClaimsIdentity identity)
        {
            Guard.ArgumentNotNull(userToken, "userToken");
            Guard.ArgumentNotNull(identity, "identity");            
            return new SecurityTokenValidationResult(userToken, identity);
        }
    }
}
