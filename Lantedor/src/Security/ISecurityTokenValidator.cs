using System;
using System.Linq;

namespace Lantedor.Security
{
	/// <summary>
	///     Validates security tokens and resolves the associated identity from entity context
	/// </summary>
	public interface ISecurityTokenValidator : IDisposable
	{
		/// <summary>
		///     Resolves the identity of the <paramref name="securityToken"/> from the <paramref name="tokenContext"/>
		/// </summary>
		/// <param name="securityToken">Security token to be validated</param>
		/// <param name="tokenContext">Context object containing all objects required for resolving security token's identity</param>
		/// <returns>
		///  SecurityTokenValidationResult with <see cref="SecurityViolation"/> 
		///  set or cref="SecurityTokenValidationResult.Identity"/> set, but never both
		/// </returns>
		SecurityTokenValidationResult ResolveIdentity(string securityToken, object tokenContext = null);
	}
}
