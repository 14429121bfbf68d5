using System;
using System.Text.RegularExpressions;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents a parameter in a data file.
	/// </summary>
	public class Parameter
	{
		/// <summary>
		/// Rel NULL value for output.
		/// </summary>
		private const string NULL = "NULL";

		/// <summary>
		/// Empty value for output.
		/// </summary>
		private const string EMPTY = "''";

		/// <summary>
		/// Qoute string.
		/// </summary>
		private const string QUOTE = "'";

		/// <summary>
		/// Parameter name.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Parameter value.
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Caption, used for parameter selection in UI.
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// Ind if the parameter supports multiple values,
		/// so that it becomes a listing of values in a scenario.
		/// </summary>
		public bool AllowMultiple { get; set; }

		/// <summary>
		/// The regex used to analyse a multiple parameter.
		/// </summary>
		private readonly Regex MULTIPLE_REGEX = new Regex(@"'(?:''|[^'])*'|[^,'\s]*",
			RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

		/// <summary>
		/// Constructs a new parameter.
		/// </summary>
		/// <param name="strName">Parameter name; must not be null or empty.</param>
		public Parameter(string strName)
		{
			// Assign the argument to the property.
			Name = strName;
		}

		/// <summary>
		/// Returns an evaluated value for the parameter.
		/// </summary>
		public string GetEvaluatedValue()
		{
			// See if we have no value.
			if (String.IsNullOrEmpty(Value))
			{
				// If the parameter does not support multiple values.
				if (AllowMultiple == false)
				{
					// Return a NULL value.
					return NULL;
				}
				else
				{
					// Return an empty listing.
					return EMPTY;
				}
			}
			// Check if the parameter does not support multiple values.
			else if (AllowMultiple == false)
			{
				// Return the value as is.
				return Value;
			}
			else
			{
				// Retrieve all comma separated values.
				string values = String.Empty;

				// Each match is either a quoted token, whose doubled quotes stay as they are, or a
				// run of characters other than commas, quotes and spaces; commas and spaces match
				// as empty strings and are dropped below. For example, abc, 1.5, 'x''y' becomes
				// 'abc','1.5','x''y'. When every match is empty the result is an empty string, not
				// EMPTY.
				foreach (Match match in MULTIPLE_REGEX.Matches(Value))
				{
					// See if we have a value.
					if (String.IsNullOrEmpty(match.Value) == false)
					{
						// See if something was already set.
						if (String.IsNullOrEmpty(values) == false)
						{
							// Add a separator.
							values += ",";
						}

						// See if we do not have a leading quote.
						if (match.Value.StartsWith(QUOTE) == false)
						{
							// Write a quote then the parameter value.
							values += QUOTE;
						}

						// Add the value.
						values += match.Value;

						// See if we do not have a trailing quote.
						if (match.Value.EndsWith(QUOTE) == false)
						{
							// Write the parameter value then a quote.
							values += QUOTE;
						}
					}
				}

				// Return the list or empty/null string.
				return values;
			}
		}
	}
}
