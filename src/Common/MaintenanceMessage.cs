/*
 * Picks the maintenance messages for a given server type and turns them into a command-line option
 * string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalmeZo.Common
{
	public class MaintenanceMessage
	{
		public const string MESSAGE = "Message";

		public static string GetDefaultMessage => "Wir sind bald zurück<br>Nous sommes bientôt de retour<br>Saremo di ritorno presto";

		/// <summary>
		/// For serverType "Web", the keys "Message" and "Web_Message" yield one "Message" entry
		/// taken from "Web_Message". The generic entry is skipped whenever a prefixed one exists,
		/// which prevents a duplicate-key Add. Keys that only contain serverType elsewhere are also
		/// kept, with the prefix removed.
		/// </summary>
		public static Dictionary<string, string> GetMaintenanceMessagesByServerType(string serverType, Dictionary<string, string> messages)
		{
			var mappedMessages = new Dictionary<string, string>();

			if (messages == null) return mappedMessages;

			foreach (var entry in messages)
			{
				if (entry.Key == MESSAGE && !messages.ContainsKey($"{serverType}_{entry.Key}"))
					mappedMessages.Add(entry.Key, entry.Value);
				else if (entry.Key.Contains(serverType))
					mappedMessages.Add(entry.Key.Replace($"{serverType}_", string.Empty), entry.Value);
			}

			return mappedMessages;
		}

		/// <summary>
		/// {"Message":"Hi"} becomes Message "Hi" with a trailing space; a null dictionary gives an
		/// empty string.
		/// </summary>
		public static string MaintenanceMessagesToOptionString(Dictionary<string, string> messages)
		{
			var sb = new StringBuilder();

			if (messages == null) return sb.ToString();

			foreach (var entry in messages)
			{
				sb.Append($"{entry.Key} \"{entry.Value}\" ");
			}

			return sb.ToString();
		}
	}
}
