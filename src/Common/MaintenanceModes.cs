/*
 * Parses a maintenance mode case-insensitively into one of three constants.
 */
using System;

namespace GalmeZo.Common
{
	public class MaintenanceModes
	{
		public const string KeepOffline = "KeepOffline";
		public const string GoAlwaysOnline = nameof(GoAlwaysOnline);
		public const string GoOnlineOnSuccess = nameof(GoOnlineOnSuccess);

		/// <summary>
		/// Blank input defaults to GoOnlineOnSuccess; a match returns the constant's own spelling,
		/// and unknown text throws.
		/// </summary>
		public static string Parse(string strInput)
		{
			if (string.IsNullOrWhiteSpace(strInput))
				return GoOnlineOnSuccess;

			if (strInput.Equals(KeepOffline, StringComparison.InvariantCultureIgnoreCase))
				return KeepOffline;

			if (strInput.Equals(GoAlwaysOnline, StringComparison.InvariantCultureIgnoreCase))
				return GoAlwaysOnline;

			if (strInput.Equals(GoOnlineOnSuccess, StringComparison.InvariantCultureIgnoreCase))
				return GoOnlineOnSuccess;

			throw new Exception($"Unknown MaintenanceMode '{strInput}'.");
		}
	}
}
