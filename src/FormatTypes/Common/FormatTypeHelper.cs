using System;
using System.Collections;
using System.Reflection;

namespace GalmeZo.FormatTypes.Common
{
	/// <summary>
	/// This class is a wrapper for a standard format type or a 
    /// proxy instance created by FormatTypeGenerator.
	/// </summary>
	public class FormatTypeHelper : IFormatType
	{
		#region Member variables

        private const string STDFORMATTYPE_PROPERTY = "StdFormatType";
		private const string STORAGETYPE_PROPERTY = "StorageType";

		private const string DEFAULTVALUE_PROPERTY = "DefaultValue";
		
        private const string NULLABLE_PROPERTY = "Nullable";
        private const string REQUIRED_PROPERTY = "Required";
        private const string DISPLAYFORMAT_PROPERTY = "DisplayFormat";
        private const string EDITFORMAT_PROPERTY = "EditFormat";
        private const string SORTFORMAT_PROPERTY = "SortFormat";
        private const string MINVALUEINCLUSIVE_PROPERTY = "MinValueInclusive";
        private const string MAXVALUEINCLUSIVE_PROPERTY = "MaxValueInclusive";
		private const string MINLENGTH_PROPERTY = "MinLength";
		private const string MAXLENGTH_PROPERTY = "MaxLength";
		private const string SCALE_PROPERTY = "Scale";
		private const string PRECISION_PROPERTY = "Precision";
		private const string SIGNIFICANTZERO_PROPERTY = "SignificantZero";

		private const string CONTROLTYPE_PROPERTY = "ControlType";
		private const string CELLWIDTH_PROPERTY = "CellWidth";
		private const string CELLHEIGHT_PROPERTY = "CellHeight";
		private const string EDITWIDTH_PROPERTY = "EditWidth";
		private const string EDITHEIGHT_PROPERTY = "EditHeight";
		private const string MINCELLWIDTH_PROPERTY = "MinCellWidth";
		private const string MAXCELLWIDTH_PROPERTY = "MaxCellWidth";
		private const string MAXEDITMODE_PROPERTY = "MaxEditMode";
		private const string ALIGNMENT_PROPERTY = "Alignment";
		private const string LISTDATASOURCE_PROPERTY = "ListDataSource";
		private const string LISTVALUEMEMBER_PROPERTY = "ListValueMember";
		private const string LISTDISPLAYMEMBER_PROPERTY = "ListDisplayMember";
		private const string CONVERTER_PROPERTY = "Converter";
		private const string LCLICK_PROPERTY = "LClick";
		private const string RCLICK_PROPERTY = "RClick";

		private const string SHORTCAPTION_PROPERTY = "ShortCaption";
		private const string CAPTION_PROPERTY = "Caption";
		private const string DESCRIPTION_PROPERTY = "Description";
		private const string AUTOPOSTBACK_PROPERTY = "AutoPostBack";

		private const string COMPLETEANDPARSE_METHOD = "CompleteAndParse";
		private const string ISVALID_METHOD = "IsValid";
		private const string COMPARE_METHOD = "Compare";

		private static readonly Hashtable s_instances = new Hashtable();
		
		#endregion  Member variables

        #region Constructor, Destructors

        /// <summary>
		/// Initializes a new instance of the <see cref="FormatTypeHelper"/> class.
		/// </summary>
		/// <param name="oWrapped">The Instance of the standard format type or the proxy.</param>
		private FormatTypeHelper(Object oWrapped)
		{
			WrappedObject = oWrapped;
			// The runtime type is taken, so reflection binds to the members of the concrete
			// instance, such as a proxy type, rather than a declared base.
			WrappedType = oWrapped.GetType();
		}

		#endregion Constructor, Destructors

		#region IFormatType Members
		
		/// <summary>
		/// Gets the wrapped instance.
		/// </summary>
		/// <value>The wrapped instance.</value>
		public Object WrappedObject
        {
			get;
		}

		/// <summary>
		/// Gets or sets the type of the wrapped.
		/// </summary>
		/// <value>The type of the wrapped.</value>
		public Type WrappedType
        {
			get;
			// InvokeMember calls members of this type on WrappedObject, so any type assigned here
			// must be one that WrappedObject is an instance of.
			set;
        }

        /// <summary>
        /// Gets or sets the type of the SQL.
        /// </summary>
        /// <value>The type of the SQL.</value>
        public String SQLType
        {
            // This is only stored on the wrapper and never read from the wrapped object. The same
            // holds for ADEDatentyp and ADESQLTyp.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the ADE data.
        /// </summary>
        /// <value>The type of the ADE data.</value>
        public String ADEDatentyp
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type of the ADE SQL.
        /// </summary>
        /// <value>The type of the ADE SQL.</value>
        public String ADESQLTyp
        {
            get;
            set;
        }

        /// <summary>
        /// Determines whether ComplexStorageType is true. False currently for all types
        /// </summary>
        /// <value><c>true</c> if complex storage type; otherwise, <c>false</c>.</value>
        public Boolean ComplexStorageType
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the standard format type.
        /// </summary>
        /// <value>The type of the std format.</value>
        public Type StdFormatType
        {
            get { return (Type)GetProperty(STDFORMATTYPE_PROPERTY); }
        }

        /// <summary>
		/// Gets the storage type.
		/// </summary>
		/// <value>The type of the storage.</value>
		public Type StorageType
		{
			get { return (Type)GetProperty(STORAGETYPE_PROPERTY); }
		}

		/// <summary>
		/// Gets the base format type.
		/// </summary>
		/// <value>The type of the base format.</value>
		public IFormatType BaseFormatType
		{
			// Always throws, for every wrapped type.
			get {  throw new NotSupportedException(); }	// a proxy has no base instance
		}

		/// <summary>
		/// Gets the display format.
		/// </summary>
		/// <value>The display format.</value>
		public String DisplayFormat
		{
			get { return (String) GetProperty(DISPLAYFORMAT_PROPERTY); }
		}

		/// <summary>
		/// Gets the edit format.
		/// </summary>
		/// <value>The edit format.</value>
		public String EditFormat
		{
			get { return (String) GetProperty(EDITFORMAT_PROPERTY); }
		}

		/// <summary>
		/// Gets a Format-String used to sort - mostly identical to the DisplayFormat.
		/// </summary>
		/// <value>The format used for sorting.</value>
		public String SortFormat
		{
			get { return (String) GetProperty(SORTFORMAT_PROPERTY); }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is nullable.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is nullable; otherwise, <c>false</c>.
		/// </value>
        public bool Nullable
        {
            // The wrapped property must return bool. Any other boxed type, or null, throws on
            // unboxing.
            get { return (bool)GetProperty(NULLABLE_PROPERTY); }
        }

		/// <summary>
		/// Gets a value indicating whether this instance is required or mandatory.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is required; otherwise, <c>false</c>.
		/// </value>
        public bool Required
        {
            get { return (bool)GetProperty(REQUIRED_PROPERTY); }
        }

		/// <summary>
		/// Gets the MinValue inlusive.
		/// </summary>
		/// <value>The MinValue inlusive.</value>
		public Object MinValueInclusive
		{
			get { return GetProperty(MINVALUEINCLUSIVE_PROPERTY); }
		}

        /// <summary>
        /// Gets the MaxValue inlusive.
        /// </summary>
        /// <value>The MaxValue inlusive.</value>
		public Object MaxValueInclusive
		{
			get { return GetProperty(MAXVALUEINCLUSIVE_PROPERTY); }
		}

        /// <summary>
        /// Gets the Min length.
        /// </summary>
        /// <value>The Min length.</value>
        public UInt32 MinLength
        {
            // Unboxing needs the exact type, so the wrapped MinLength must return UInt32. A boxed
            // int here throws InvalidCastException.
            get { return (UInt32) GetProperty(MINLENGTH_PROPERTY); }
        }

        /// <summary>
        /// Gets the Max length.
        /// </summary>
        /// <value>The Max length.</value>
        public UInt32 MaxLength
        {
            get { return (UInt32)GetProperty(MAXLENGTH_PROPERTY); }
        }

        /// <summary>
        /// Gets the Scale of numbers or dates (decimals after ,) 
        /// </summary>
        /// <value>The Scale of numbers or dates.</value>
        public byte Scale
        {
            // The wrapped property must return byte exactly. The same holds for Precision and the
            // width, height and cell-width properties below.
            get { return (byte)GetProperty(SCALE_PROPERTY); }
        }

        /// <summary>
        /// Gets the Precision of numbers 
        /// </summary>
        /// <value>The Precision of numbers.</value>
        public byte Precision
        {
            get { return (byte)GetProperty(PRECISION_PROPERTY); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can contain leading zeroes.
        /// </summary>
        /// <value>
        /// 	<c>true</c> leading zeros are significant; otherwise, <c>false</c>.
        /// </value>
        public bool SignificantZero
        {
            get { return (bool)GetProperty(SIGNIFICANTZERO_PROPERTY); }
        }

        /// <summary>
        /// Gets the type of control used for this format.
        /// </summary>
        /// <value>The type of the control.</value>
        public int ControlType
        {
            get { return (int)GetProperty(CONTROLTYPE_PROPERTY); }
        }

		/// <summary>
		/// Gets the width of the cell.
		/// </summary>
		/// <value>The width of the cell.</value>
		public byte CellWidth
		{
			get { return (byte)GetProperty(CELLWIDTH_PROPERTY); }
		}

		/// <summary>
		/// Gets the height of the cell.
		/// </summary>
		/// <value>The height of the cell.</value>
		public byte CellHeight
		{
			get { return (byte)GetProperty(CELLHEIGHT_PROPERTY); }
		}

		/// <summary>
		/// Gets the width of the edit.
		/// </summary>
		/// <value>The width of the edit.</value>
		public byte EditWidth
		{
			get { return (byte)GetProperty(EDITWIDTH_PROPERTY); }
		}

		/// <summary>
		/// Gets the height of the edit.
		/// </summary>
		/// <value>The height of the edit.</value>
		public byte EditHeight
		{
			get { return (byte)GetProperty(EDITHEIGHT_PROPERTY); }
		}

        /// <summary>
        /// Gets the min width of a cell.
        /// </summary>
        /// <value>The min width of a cell in characters.</value>
		public Byte MinCellWidth
		{
			get { return (byte)GetProperty(MINCELLWIDTH_PROPERTY); }
		}

		/// <summary>
        /// Gets the max width of a cell.
		/// </summary>
        /// <value>The max width of a cell in characters.</value>
		public Byte MaxCellWidth
		{
			get { return (byte)GetProperty(MAXCELLWIDTH_PROPERTY); }
		}

        /// <summary>
        /// Gets a string describing the editable extend of a cell.
        /// </summary>
        /// <value>The extend ([W]ord | [L]ine | [N]lines).</value>
        public String MaxEditMode
        {
            // The wrapped value must not be null, since ToString is called on it. The same applies
            // to ListDataSource, ListValueMember and Converter.
            get { return GetProperty(MAXEDITMODE_PROPERTY).ToString(); }
        }

		/// <summary>
		/// Gets the alignment.
		/// </summary>
		/// <value>The alignment.</value>
		public Int32 Alignment
		{
			get { return (int)GetProperty(ALIGNMENT_PROPERTY); }
		}

		/// <summary>
		/// Gets the default value.
		/// </summary>
		/// <value>The default value.</value>
		public Object DefaultValue
		{
			get { return GetProperty(DEFAULTVALUE_PROPERTY); }
		}

		/// <summary>
		/// Gets the list data source.
		/// </summary>
		/// <value>The list data source.</value>
		public String ListDataSource
		{
			get { return GetProperty(LISTDATASOURCE_PROPERTY).ToString(); }
		}

		/// <summary>
		/// Gets the list value member.
		/// </summary>
		/// <value>The list value member.</value>
		public String ListValueMember
		{
			get { return GetProperty(LISTVALUEMEMBER_PROPERTY).ToString(); }
		}

		/// <summary>
		/// Gets the list display member.
		/// </summary>
		/// <value>The list display member.</value>
		public String ListDisplayMember
		{
			get
			{
				// Only an object array is joined, e.g. {"Name","Ort"} gives "Name, Ort". Null or
				// any other type gives an empty string.
				Object[] oDisplayFormat = GetProperty(LISTDISPLAYMEMBER_PROPERTY) as
					Object[];
				if (oDisplayFormat != null)
					return String.Join(", ", oDisplayFormat);
				else
					return String.Empty;
			}
		}

		/// <summary>
		/// Gets the name of the converter.
		/// </summary>
		/// <value>The name of the converter.</value>
		public String Converter
		{
			get { return GetProperty(CONVERTER_PROPERTY).ToString(); }
		}

		/// <summary>
		/// Gets the type of the Converter.
		/// </summary>
		/// <value>The type of the converter.</value>
		public Type ConverterType
		{
			// This is the runtime type of the converter object returned, not the declared type of
			// the property, and it requires a non-null value.
			get { return GetProperty(CONVERTER_PROPERTY).GetType(); }
		}

		/// <summary>
		/// Gets the left click action.
		/// </summary>
		/// <value>The left click action.</value>
		public String LClick
		{
			get { return (String) GetProperty(LCLICK_PROPERTY); }
		}

		/// <summary>
		/// Gets the right click action.
		/// </summary>
		/// <value>The right click action.</value>
		public String RClick
		{
			get { return (String) GetProperty(RCLICK_PROPERTY); }
		}

		/// <summary>
		/// Gets the short caption.
		/// </summary>
		/// <value>The short caption.</value>
		public String ShortCaption
		{
			get { return (String) GetProperty(SHORTCAPTION_PROPERTY); }
		}

		/// <summary>
		/// Gets the caption.
		/// </summary>
		/// <value>The caption.</value>
		public String Caption
		{
			get { return (String) GetProperty(CAPTION_PROPERTY); }
		}

		/// <summary>
		/// Gets the in depth description.
		/// </summary>
		/// <value>The in depth description.</value>
		public String Description
		{
			get { return (String) GetProperty(DESCRIPTION_PROPERTY); }
		}

		/// <summary>
		/// Gets a value indicating whether AutoPostBack.
		/// </summary>
		/// <value>True if AutoPostBack ausgeführt werden soll.</value>
		public bool AutoPostBack
		{
			get { return (bool)GetProperty(AUTOPOSTBACK_PROPERTY); }
		}

        #endregion

		#region Public methods

		/// <summary>
		/// Gets the instance of the class <c>FormatTypeHelper</c>
		/// </summary>
        /// <param name="t">Type of the standard format type.</param>
		/// <returns>an instance of <see cref="FormatTypeHelper"/></returns>
		public static FormatTypeHelper GetInstance(Type t)
		{
            // There is one wrapper per type full name, shared by all callers, so the wrapped
            // instance and any values set on the wrapper are shared too.
            if (s_instances[t.FullName] != null)
				return (FormatTypeHelper)s_instances[t.FullName];
			
			// The type needs a public parameterless constructor for Activator.CreateInstance.
			FormatTypeHelper ft = new FormatTypeHelper(Activator.CreateInstance(t));

			s_instances.Add(t.FullName, ft);
			return ft;
		}
		
	    /// <summary>
	    /// Completes and parses the specified Value.
	    /// </summary>
	    /// <param name="strValue">The value.</param>
	    /// <returns>The parsed value</returns>
		public Object CompleteAndParse(String strValue)
		{
			return InvokeMethod(COMPLETEANDPARSE_METHOD, strValue);
	    }

        /// <summary>
        /// Determines whether the specified value is valid.
        /// </summary>
        /// <param name="oValue">The value.</param>
        /// <returns>true if the specified value is valid; otherwise, false.</returns>
		public Object IsValid(Object oValue)
		{
			// This returns whatever the wrapped IsValid returns, not necessarily a bool.
			return InvokeMethod(ISVALID_METHOD, oValue);
	    }
		
	    /// <summary>
		/// Compares the specified value1 with the specified value2.
		/// </summary>
		/// <param name="oValue1">The value1.</param>
		/// <param name="oValue2">The value2.</param>
		/// <returns></returns>
		public Int32 Compare(Object oValue1, Object oValue2)
		{
			// The wrapped Compare must return a boxed Int32, or the unboxing cast throws.
			return (Int32)InvokeMethod(COMPARE_METHOD, oValue1, oValue2);
		}

		#endregion


		#region Private methods

        /// <summary>
        /// Each wrapped type must expose a public instance property with each requested name. If
        /// one is absent, InvokeMember throws instead of returning null.
        /// </summary>
        private Object GetProperty(String strPropertyName)
		{
			return WrappedType.InvokeMember(
				strPropertyName,	// Name of a public readable property
				BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public,
				null, WrappedObject, new Object[] {});
		}

		private Object InvokeMethod(String strMethodName, params Object[] args)
		{
			// The overload is chosen by the default binder from the runtime types of args, and any
			// exception thrown inside the wrapped method comes back wrapped by reflection.
			return WrappedType.InvokeMember(
				strMethodName,	// "IsValid", "Compare", "CompleteAndParse"
				BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
				null, WrappedObject, args);
		}

        #endregion
    }
}
