/*
 * Builds the text of an SQL script for one Entity by appending lines to a shared StringBuilder.
 * Derived classes write a comment header, format values as SQL literals with GetValue and indent
 * lines through the Indent property. ResolveEntity finds other entities by name, which needs
 * Repository set first unless the name is the script's own entity.
 */
using System.Text;
using System.Globalization;
using System.Linq;
using GalmeZo.DataModel.Model;
using System;

using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Database
{
	public abstract class ScriptBase
	{
		#region Fields

		private const string INDENT_CHARACTERS = "    ";

		private const string CRT_UPD_USER = "EXAMPLEDOM\\svcuser";

		#endregion

		#region Properties

		public virtual string CurrentUser { get { return CRT_UPD_USER; } }

		/// <summary>
		/// Returns the value set through the setter, or the clock's current time while none has
		/// been set.
		/// </summary>
		public virtual DateTime? CurrentDateTime
		{
			get
			{
				if (_dtCurrent.HasValue) return _dtCurrent.Value;

				return DateTime.Now;
			}
			set { _dtCurrent = value; }
		}

		public virtual IModelRepository Repository { get; set; }

		public virtual int Indent { get; set; }

		protected Entity Entity { get; private set; }

		protected StringBuilder Content { get; set; }

		#endregion

		#region Constructors

		protected ScriptBase(Entity entity)
		{
			if (entity == null) throw new ArgumentNullException("entity");

			Entity = entity;
			Content = new StringBuilder();
		}

		#endregion

		#region Methods

		protected void WriteScriptHeader(string strReason)
		{
			WriteLine("/*--------------------------------------------------------------------------------------------");
			WriteLine(string.Format("Summary:\t{0}", strReason));
			WriteLine();
			WriteLine("Remarks:");
			WriteLine("--------------------------------------------------------------------------------------------*/");
		}

		/// <summary>
		/// Matches the script's own entity case-insensitively without touching Repository, so
		/// Repository is only required for other names; an empty or null name yields null.
		/// </summary>
		protected Entity ResolveEntity(string strName)
		{
			if (string.IsNullOrEmpty(strName)) return null;

			if (strName.Equals(Entity.Name, StringComparison.InvariantCultureIgnoreCase)) return Entity;

			if (Repository == null) throw new Exception("Repository not initialized.");

			return Repository.Resolve(strName);
		}

		protected DateTime GetCurrentDateTime()
		{
			var dtCurrent = CurrentDateTime;

			if (dtCurrent.HasValue) return dtCurrent.GetValueOrDefault();

			return DateTime.Now;
		}

		/// <summary>
		/// Turns a value into an SQL literal: a string is trimmed and its quotes doubled, so "
		/// O'Brien " becomes 'O''Brien'. An empty string gives '' unless bStringNullable is set,
		/// then NULL. A decimal uses a dot, so 1.5m gives 1.5. A bool gives 1 or 0, and a type not
		/// listed here gives null.
		/// </summary>
		protected string GetValue(object oValue, bool bStringNullable = false)
		{
			if (oValue == null) return "NULL";

			string strValue = null;

			if (oValue.GetType().IsAssignableFrom(typeof(string)))
			{
				strValue = (string)oValue;

				if (string.IsNullOrEmpty(strValue))
				{
					if (!bStringNullable) return "''";

					return "NULL";
				}

				strValue = strValue.Trim();

				strValue = strValue.Replace("'", "''");

				strValue = "'" + strValue + "'";
			}

			if(oValue.GetType().IsAssignableFrom(typeof(DateTime)))
			{
				var dtVal = DateTime.Parse(oValue.ToString());

				strValue = "'" + dtVal.ToString("yyyyMMdd HH:mm:ss.fff") + "'";
			}

			if(oValue.GetType().IsAssignableFrom(typeof(Guid)))
			{
				var guid = (Guid)oValue;

				strValue = "'" + guid + "'";
			}

			if(oValue.GetType().IsAssignableFrom(typeof(decimal)))
			{
				strValue = ((decimal)oValue).ToString(new CultureInfo("en-US"));
			}

			if(oValue.GetType().IsAssignableFrom(typeof(bool)))
			{
				strValue = ((bool) oValue) ? "1" : "0";
			}

			if (oValue.GetType().IsAssignableFrom(typeof(int)))
			{
				strValue = ((int)oValue).ToString();
			}

			return strValue;
		}

		protected void Write(string strContent)
		{
			Content.Append(strContent);
		}

		protected void WriteLine()
		{
			Content.AppendLine();
		}

		/// <summary>
		/// Prefixes Indent copies of four spaces, so Indent 2 gives eight; a negative Indent makes
		/// Enumerable.Repeat throw. Write and WriteLine() add no indent.
		/// </summary>
		protected void WriteLine(string strContent)
		{
			string strIndent = string.Concat(Enumerable.Repeat(INDENT_CHARACTERS, Indent));

			Content.AppendLine(strIndent + strContent);
		}

		#endregion

		#region Fields

		/// <summary>
		/// Null means CurrentDateTime falls back to the clock.
		/// </summary>
		private DateTime? _dtCurrent;

		#endregion
	}
}
