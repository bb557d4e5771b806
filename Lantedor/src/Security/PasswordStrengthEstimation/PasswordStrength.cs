
namespace Lantedor.Security.PasswordStrengthEstimation
{
	/// <summary>
	///     Enumeration of password strengths
	/// </summary>
	public enum PasswordStrength
	{
		/// <summary>
		///     Default value
		/// </summary>
		Default,
		VeryWeak,
		Weak,
		Good,
		Strong,
		VeryStrong
	}
}
