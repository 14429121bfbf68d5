/*
 * Converts values to and from strings so they can round-trip through text. Dates use German
 * culture in the dd.MM.yyyy form, byte arrays use Base64, and other types use invariant culture.
 * Empty text becomes null for non-string types, and DBNull becomes null text.
 */
using System;
using System.Globalization;

namespace GalmeZo.DataFile.Common
{
  public class TypeConverter
  {
    /// <summary>
    /// Contains the DATETIME_CULTURE constant.
    /// </summary>
    private static readonly CultureInfo DATETIME_CULTURE = CultureInfo.CreateSpecificCulture("de");

    /// <summary>
    /// Converts a string value to the type given
    /// </summary>
    /// <param name="strValue">the value to convert</param>
    /// <param name="type">the type to convert to</param>
    /// <returns>the strValue converted to type</returns>
    /// <exception cref="ArgumentException"/>
    public static object ConvertToType(string strValue, Type type)
    {
      // The type is checked first, so a null type throws even when the value is empty.
      if (type == null)
      {
        throw new ArgumentNullException("type");
      }
      else if (type == typeof(string))
      {
        // Strings pass through unchanged, including null or empty, because this check comes before
        // the empty test.
        return strValue;
      }
      else if (string.IsNullOrEmpty(strValue))
      {
        return null;
      }
      else if (type == typeof(Guid))
      {
        return new Guid(strValue);
      }
      else if (type == typeof(byte[]))
      {
        return Convert.FromBase64String(strValue);
      }
      else
      {
        // Dates are parsed with German culture so the dd.MM.yyyy text that ConvertToString writes
        // reads back.
        switch (type == typeof(DateTime))
        {
          case true:
            return Convert.ChangeType(strValue, type, DATETIME_CULTURE);
          default:
            return Convert.ChangeType(strValue, type, CultureInfo.InvariantCulture);
        }
      }
    }

    /// <summary>
    /// Converts any value to its string representation.
    /// </summary>
    /// <param name="oValue"></param>
    /// <returns></returns>
    public static string ConvertToString(object oValue)
    {
      if (oValue == null)
      {
        throw new ArgumentNullException(nameof(oValue));
      }
      else if (oValue is DBNull)
      {
        return null;
      }
      else if (oValue is DateTime)
      {
        DateTime dt = (DateTime)oValue;
        string strFormat = "dd.MM.yyyy";
        // At midnight only the date is written; the time is added when it is nonzero, and seven
        // fraction digits only when milliseconds are nonzero.
        if (dt.TimeOfDay != TimeSpan.Zero)
        {
          strFormat += " HH:mm:ss";
          if (dt.Millisecond != 0)
          {
            strFormat += ".fffffff";
          }
        }
        string strDateTimeValue = dt.ToString(strFormat, DATETIME_CULTURE);
        // For 10:11:12.5, ".5000000" is trimmed to ".5" and padded to 23 characters: "01.02.2020
        // 10:11:12.500".
        if (dt.Millisecond != 0)
        {
          strDateTimeValue = strDateTimeValue.TrimEnd('0');
          strDateTimeValue = strDateTimeValue.PadRight(23, '0');
        }
        return strDateTimeValue;
      } 
      
      if (oValue is IFormattable)
      {
        return ((IFormattable)oValue).ToString(null, CultureInfo.InvariantCulture);
      }
      else
      {
        // Byte arrays become Base64, the form ConvertToType decodes.
        byte[] bytes = oValue as byte[];
        if (bytes != null)
        {
          return Convert.ToBase64String(bytes);
        }
        else
        {
          return oValue.ToString();
        }
      }
    }
  }
}
