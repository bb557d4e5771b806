/*
 * Decides whether moving from one version to another is allowed and returns an error message, or
 * string.Empty when no check fails.
 */
using System;

namespace Lantedor.WebUpdater.Helpers
{
	internal static class SharpVersionHelper
	{
		private const string DifferentMajorVersionsError = "Cannot upgrade from different major versions.";
		private const string DowngradeError = "Error: You cannot downgrade the SharpOS {0} to an older version {1}";

		public static string ValidateUpgradePath(Version oldVersion, Version newVersion)
		{
			// Different majors pass only when old is 12 or new is 13: 11 to 14 fails, 12 to 14
			// passes. Downgrades are refused from major 12 up.
			if (oldVersion.Major != newVersion.Major && oldVersion.Major != 12 && newVersion.Major != 13)
				return DifferentMajorVersionsError;
			if (oldVersion.Major >= 12 && newVersion < oldVersion)
				return string.Format(DowngradeError, oldVersion, newVersion);

			return string.Empty;
		}
	}
}
