// Stand-in for the format types and converters of the deployed web application's
// bin/GalmeZo.Common.dll. It holds only the shapes that GalmeZo's FormatTypeManager and
// FormatTypeHelper read by reflection: GalmeZo.Common.FormatConverter and its subclasses,
// GalmeZo.Common.StdFormatTypeBase with the public properties FormatTypeHelper reads, its
// subclasses (format types), GalmeZo.Common.ComplexStorageType and the non-public
// GalmeZo.Common.RedefinedFormatTypeAttribute.
using System;
using System.Globalization;

namespace GalmeZo.Common
{
    /// <summary>
    /// Base of the converters that turn a stored value into display text and back.
    /// </summary>
    public class FormatConverter
    {
        public virtual string Format(object value, string strFormat)
        {
            if (value == null || value is DBNull)
                return string.Empty;
            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(strFormat, CultureInfo.CurrentCulture) : value.ToString();
        }
    }

    public class TextConverter : FormatConverter
    {
        public override string Format(object value, string strFormat)
        {
            return base.Format(value, null).Trim();
        }
    }

    public class NumberConverter : FormatConverter
    {
    }

    public class DateConverter : FormatConverter
    {
        public override string Format(object value, string strFormat)
        {
            return base.Format(value, string.IsNullOrEmpty(strFormat) ? "d" : strFormat);
        }
    }

    /// <summary>
    /// Base of storage types made of more than one column value.
    /// </summary>
    public abstract class ComplexStorageType
    {
    }

    /// <summary>
    /// Marks a format type that another format type of the same name replaces.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class RedefinedFormatTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// Base of all format types: storage, formats, limits and UI hints of a field.
    /// </summary>
    public abstract class StdFormatTypeBase
    {
        /// <summary>The standard format type this type is built on (the type itself for a standard type).</summary>
        public virtual Type StdFormatType => GetType();
        public abstract Type StorageType { get; }
        public virtual bool Nullable => true;
        public virtual object DefaultValue => null;
        public virtual string DisplayFormat => string.Empty;
        public virtual string EditFormat => DisplayFormat;
        public virtual string SortFormat => DisplayFormat;
        public virtual object MinValueInclusive => null;
        public virtual object MaxValueInclusive => null;
        public virtual uint MinLength => 0;
        public virtual uint MaxLength => 0;
        public virtual byte Scale => 0;
        public virtual byte Precision => 0;
        public virtual bool SignificantZero => false;
        public virtual int ControlType => 0;
        public virtual byte CellWidth => 10;
        public virtual byte CellHeight => 1;
        public virtual byte EditWidth => CellWidth;
        public virtual byte EditHeight => CellHeight;
        public virtual byte MinCellWidth => 1;
        public virtual byte MaxCellWidth => 255;
        public virtual string MaxEditMode => "L";
        public virtual int Alignment => 0;
        public virtual string ListDataSource => string.Empty;
        public virtual string ListValueMember => string.Empty;
        public virtual object[] ListDisplayMember => null;
        public virtual FormatConverter Converter => new FormatConverter();
        public virtual string ShortCaption => GetType().Name;
        public virtual string Caption => GetType().Name;
        public virtual string Description => string.Empty;
        public virtual bool AutoPostBack => false;
    }

    public class StdText : StdFormatTypeBase
    {
        public override Type StorageType => typeof(string);
        public override uint MaxLength => 50;
        public override byte CellWidth => 20;
        public override FormatConverter Converter => new TextConverter();
    }

    public class StdNVarCharLong : StdFormatTypeBase
    {
        public override Type StorageType => typeof(string);
        public override uint MaxLength => int.MaxValue;
        public override byte CellHeight => 5;
        public override string MaxEditMode => "N";
        public override FormatConverter Converter => new TextConverter();
    }

    public class StdInt : StdFormatTypeBase
    {
        public override Type StorageType => typeof(int);
        public override string DisplayFormat => "N0";
        public override object MinValueInclusive => int.MinValue;
        public override object MaxValueInclusive => int.MaxValue;
        public override int Alignment => 2;
        public override FormatConverter Converter => new NumberConverter();
    }

    public class StdDecimal : StdFormatTypeBase
    {
        public override Type StorageType => typeof(decimal);
        public override byte Precision => 18;
        public override byte Scale => 2;
        public override string DisplayFormat => "N2";
        public override int Alignment => 2;
        public override FormatConverter Converter => new NumberConverter();
    }

    public class StdBit : StdFormatTypeBase
    {
        public override Type StorageType => typeof(bool);
        public override bool Nullable => false;
        public override object DefaultValue => false;
        public override int ControlType => 2;
    }

    public class StdDateTime : StdFormatTypeBase
    {
        public override Type StorageType => typeof(DateTime);
        public override string DisplayFormat => "g";
        public override FormatConverter Converter => new DateConverter();
    }

    public class StdDelDat : StdDateTime
    {
        public override Type StdFormatType => typeof(StdDelDat);
        public override bool Nullable => false;
        public override object DefaultValue => DateTime.MaxValue;
    }

    public class StdGuid : StdFormatTypeBase
    {
        public override Type StorageType => typeof(Guid);
    }

    /// <summary>
    /// A project format type built on a standard type.
    /// </summary>
    public class CustomerName : StdText
    {
        public override Type StdFormatType => typeof(StdText);
        public override uint MaxLength => 100;
        public override string Caption => "Customer name";
    }

    /// <summary>
    /// An older definition of CustomerName; format type listings leave it out.
    /// </summary>
    [RedefinedFormatType]
    public class CustomerNameOld : StdText
    {
        public override Type StdFormatType => typeof(StdText);
    }

    public class Address : ComplexStorageType
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    /// <summary>
    /// A format type whose values are stored in several columns.
    /// </summary>
    public class StdAddress : StdFormatTypeBase
    {
        public override Type StdFormatType => typeof(StdNVarCharLong);
        public override Type StorageType => typeof(Address);
        public override uint MaxLength => int.MaxValue;
    }
}
