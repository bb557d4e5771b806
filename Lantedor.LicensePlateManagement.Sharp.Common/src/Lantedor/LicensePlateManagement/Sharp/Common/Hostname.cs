/*
 * Classifies a trimmed entry as empty, IPv4, IPv6, a single-label host, a dotted host or invalid.
 * It flags entries whose domain part is exactly ".cloudapp.net". Parse first tries the entry as an
 * IP address, then applies the host-name pattern, then rejects dotted all-numeric names. The
 * constructor runs Parse, and later calls overwrite Entry and IsCloudApp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Lantedor.LicensePlateManagement.Sharp.Common
{
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Legacy. This class need to be moved in entirety or refactored.")]
	public class Hostname
	{
		public enum EntryType
		{
			Empty,
			IPv4,
			IPv6,
			Host,
			FullyQualifiedHost,
			Invalid
		}

		/// <summary>
		/// The whole text must be 2 to 255 characters long. Each label holds 1 to 63 letters,
		/// digits or hyphens and must not start or end with a hyphen. For "reader.cloudapp.net",
		/// host is "reader" and domain is ".cloudapp.net".
		/// </summary>
		private const string Regex = "(?=^.{2,255}$)^(?<host>(?!-)[a-zA-Z0-9-]{1,63})(?<domain>(?<!-)(\\.(?!-)[a-zA-Z0-9-]{1,63}(?<!-))*)$";

		public EntryType Entry { get; private set; }
		public bool IsCloudApp { get; private set; }

		public Hostname(string name)
		{
			Parse(name);
		}

		public EntryType Parse(string name)
		{
			IsCloudApp = false;
			// The name must not be null, because Trim is called on it directly.
			string hostname = name.Trim();

			if (IsEmpty(hostname))
				Entry = EntryType.Empty;
			else
			{
				IPAddress checkAddress;
				var isAddress = IPAddress.TryParse(hostname, out checkAddress);
				if (isAddress)
				{
					if (checkAddress.AddressFamily == AddressFamily.InterNetwork)
					{
						Entry = IsValidIpV4Address(checkAddress) ? EntryType.IPv4 : EntryType.Invalid;
					}
					else
					{
						Entry = (checkAddress.AddressFamily == AddressFamily.InterNetworkV6) ? EntryType.IPv6 : EntryType.Invalid;
					}
				}
				else
				{
					var re = new Regex(Regex, RegexOptions.None);
					Match result = re.Match(hostname);
					if (result.Success)
					{
						if (AllDigits(hostname))
						{
							Entry = EntryType.Invalid;
						}
						else
						{
							Entry = (result.Groups["domain"].Value != String.Empty)
								? EntryType.FullyQualifiedHost
								: EntryType.Host;
							if (String.Compare(result.Groups["domain"].Value, ".cloudapp.net",
								CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0)
							{
								IsCloudApp = true;
							}
						}
					}
					else
					{
						Entry = EntryType.Invalid;
					}
				}
			}
			return Entry;
		}

		private static bool IsEmpty(string name)
		{
			string hostName = name.Trim();
			return String.IsNullOrEmpty(hostName);
		}

		private static bool IsValidIpV4Address(IPAddress address)
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
				return false;

			byte[] ip = address.GetAddressBytes();
			// Addresses whose first byte is 0 are rejected, and so is the broadcast address
			// 255.255.255.255.
			if (ip[0] == 0)
				return false;

			if (ip[0] == 255 && ip[1] == 255 && ip[2] == 255 && ip[3] == 255)
				return false;

			return true;
		}

		private bool AllDigits(string name)
		{
			// An empty part or a part that is not an integer means the name is not all digits, so
			// it is kept as a host.
			string[] split = name.Split(new[] { '.' });

			foreach (string item in split)
			{
				if (String.IsNullOrEmpty(item))
					return false;

				int value;
				if (!int.TryParse(item, out value))
					return false;
			}
			return true;
		}
	}
}
