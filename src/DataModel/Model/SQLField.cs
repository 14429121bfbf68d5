/*
 * SQL column settings for a field, with a derived default constraint name and a comparison of
 * default value expressions that ignores wrapping parentheses around quoted literals.
 */
using System;
using System.Text.RegularExpressions;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/********************/
	/*  Model.SQLField  */
	/********************/
	public class SQLField
	{
		public string Name { get; set; }
		public string DataType { get; set; }
		public bool? AllowsNull { get; set; }
		public string DefaultValue { get; set; }
		public bool ANSIPaddingOff { get; set; }
		public bool Exists { get; set; }
		public Field Field { get; set; }

		public string PhysDefaultConstraintName
		{
			get
			{
				// Needs Field, its Entity and that entity's SQLEntity to be set; table "Ord" and
				// field "Qty" give "DF_Ord_Qty".
				return "DF_" + Field.Entity.SQLEntity.PhysName + "_" + Field.PhysName;
			}
		}

		public SQLField Clone()
		{
			return new SQLField()
			{
				Name = this.Name,
				DataType = this.DataType,
				DefaultValue = this.DefaultValue,
				AllowsNull = this.AllowsNull,
				ANSIPaddingOff = this.ANSIPaddingOff,
				Exists = this.Exists
			};
		}

		/// <summary>
		/// Matches a single-quoted literal inside optional parentheses and spaces, so "(('abc'))"
		/// yields 'abc' with its quotes.
		/// </summary>
		private static readonly Regex s_Regex = new Regex(@"^\s*(?<pb>[( ]*)\s*(?<value>'.*')\s*(?<pa>[ )]*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		public static bool CompareDefaultValues(string strDefaultValue1, string strDefaultValue2)
		{
			string _val1 = ConvertDefaultValue(strDefaultValue1);
			string _val2 = ConvertDefaultValue(strDefaultValue2);
			return _val1 == _val2;
		}

		/// <summary>
		/// Quoted literals keep their case and anything else is lowercased, so "GETDATE()" becomes
		/// "getdate()"; null and empty are returned unchanged.
		/// </summary>
		private static string ConvertDefaultValue(string strDefaultValue)
		{
			string _Result = strDefaultValue;
			if (!string.IsNullOrEmpty(strDefaultValue))
			{
				if (s_Regex.Match(strDefaultValue).Success
							&& s_Regex.Match(strDefaultValue).Groups["value"] != null)
				{ _Result = s_Regex.Match(strDefaultValue).Groups["value"].Value; }
				else
				{ _Result = strDefaultValue.ToLower(); }
			}
			return _Result;
		}
	}
}
