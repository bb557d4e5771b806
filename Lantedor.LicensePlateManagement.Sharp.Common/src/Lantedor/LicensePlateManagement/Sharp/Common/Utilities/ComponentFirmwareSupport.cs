/*
 * Marks every firmware entry whose component type matches the given type (ignoring case) as known
 * and records the minimum version. It then sets IsVersionAcceptable when the entry's version
 * equals or exceeds that minimum.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
	public sealed class ComponentFirmwareSupport
	{
		public static void TagMinimalSupport(IEnumerable<ComponentFirmwareVersion> versions, string unitType,
			string version)
		{
			foreach (ComponentFirmwareVersion item in versions)
			{
				if (String.Compare(item.ComponentType, unitType, StringComparison.OrdinalIgnoreCase) != 0)
				{
					continue;
				}

				item.IsKnownComponent = true;
				item.MinimumVersion = version;

				CompatibleVersions(item);
			}
		}

		private static void CompatibleVersions(ComponentFirmwareVersion version)
		{
			version.IsVersionAcceptable = false;
			// Equal strings are accepted without parsing. Otherwise both strings are parsed with
			// System.Version, so "1.10" is above "1.9", and a malformed string throws.
			if (version.Version != version.MinimumVersion)
			{
				var tested = new Version(version.MinimumVersion);
				var other = new Version(version.Version);

				int cmp = other.CompareTo(tested);
				if (cmp < 0)
				{
					return;
				}
			}

			version.IsVersionAcceptable = true;
		}
	}
}
