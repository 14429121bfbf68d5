using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
    /// <summary>
    /// Describes a key element for a <see cref="Resource"/> by specifying the key values.
    /// </summary>
    /// <remarks>Instance the class via its static <b>Create</b> methods.</remarks>
    public class Key : IComparable<Key>, IEquatable<Key>
    {
        /// <summary>
        /// The key value(s) either as <see cref="Object"/> when the key contains a single value
        /// or an <see cref="Array"/> representing multiple values. Never null.
        /// </summary>
        private readonly Object _values;

        /// <summary>
        /// Gets the key value(s) as <see cref="Array"/>.
        /// </summary>
        public Object[] Values
        {
            get
            {
                // A multi-value key hands out a copy, so callers can't change the stored values. A
                // single value is wrapped in a new one-element array on each call.
                var multipleValues = _values as Object[];
                if (multipleValues != null)
                {
                    // Make sure that the varianle can't be changed.
                    return (Object[]) multipleValues.Clone();
                }
                return new[] {_values};
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Key"/> class.
        /// </summary>
        /// <param name="values"></param>
        private Key(Object values)
        {
            _values = values;
        }

        /// <summary>
        /// Returns the key value(s) as string.
        /// </summary>
        /// <returns>
        /// String representation of the key.
        /// </returns>
        public override string ToString()
        {
            var values = _values as Object[];
            if (values == null)
            {
                return _values.ToString();
            }

            var key = "";
            foreach (var value in values)
            {
                // The separator goes only before the second and later values. For values 1 and
                // "abc" the result is "1;abc".
                if (key.Length > 0)
                {
                    key += ";";
                }
                key += value.ToString();
            }
            return key;
        }

        #region IComparer, IEquatable

        /// <summary>
        /// Compares the key values.
        /// </summary>
        /// <param name="other">The other <see cref="Key"/>.</param>
        /// <returns>
        /// -1 when this key is smaller. 0 when both key are equal. 1 when the other key is smaller.
        /// </returns>
        public int CompareTo(Key other)
        {
            var values = _values as Object[];
            if (values == null)
            {
                return CompareValue(_values, other._values);
            }

            // Both keys are expected to have the same number of values. The loop runs over this
            // key's length only, so the other key must hold an array at least as long.
            var otherValues = ((Object[]) other._values);
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var otherValue = otherValues[i];
                var compareTo = CompareValue(value, otherValue);
                if (compareTo != 0)
                {
                    return compareTo;
                }
            }
            return 0;
        }

        /// <summary>
        /// Determines whether the specified <see cref="Key"/> is equal to this <see cref="Key"/>.
        /// </summary>
        /// <param name="other">The <see cref="Key"/> to compare with the current <see cref="Key"/>.</param>
        /// <returns>
        /// True when identically <see cref="Key"/> objects are passed; otherwise false.
        /// </returns>
        public bool Equals(Key other)
        {
            if (other == null)
            {
                return false;
            }

            // Equality uses the same case-insensitive, DBNull-as-null rule as sorting.
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this <see cref="Key"/>.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with the current <see cref="Key"/>.</param>
        /// <returns>
        /// <b>true</b> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <b>false</b>.
        /// </returns>
        /// <exception cref="InvalidCastException">
        /// When the <paramref name="obj"/> argument is not a <see cref="Key"/> object.
        /// </exception>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var key = obj as Key;
            if (key == null)
            {
                throw new InvalidCastException("The 'obj' argument is not a Key object.");
            }

            return Equals(key);
        }

        /// <summary>
        /// Returns a hash code for this <see cref="Key"/>. Each key value is hashed case-insensitively
        /// and the hash codes are combined with a binary XOR operation.
        /// </summary>
        /// <returns>
        /// A hash code for this <see cref="Key"/>, suitable for use in hashing algorithms and data structures
        /// like a hash table. Returns always the same value for the same key values.
        /// </returns>
        public override int GetHashCode()
        {
            var values = _values as Object[];
            if (values == null)
            {
                // _values is never null, because both factories reject null values, so this hash
                // call always gets an object.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(_values);
            }

            // XOR ignores order, so ("A", "b") and ("b", "A") get the same hash. Equal keys still
            // hash alike, because string values are hashed case-insensitively, matching
            // CompareValue. DBNull is a single instance, so its hash is stable too. Non-string
            // values use their own GetHashCode.
            return values.Cast<object>().Aggregate(0, (current, oValue) => current ^ StringComparer.OrdinalIgnoreCase.GetHashCode(oValue));
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="key1">One <see cref="Key"/>.</param>
        /// <param name="key2">The other <see cref="Key"/>.</param>
        /// <returns>
        /// True when both key are equal; otherwise false.
        /// </returns>
        public static bool operator ==(Key key1, Key key2)
        {
            if (ReferenceEquals(key1, key2))
            {
                return true;
            }

            // The casts to Object keep this check from calling this operator again and recursing.
            if ((Object) key1 == null || (Object) key2 == null)
            {
                return false;
            }

            return key1.Equals(key2);
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="key1">One <see cref="Key"/>.</param>
        /// <param name="key2">The other <see cref="Key"/>.</param>
        /// <returns>
        /// True when both key are not equal; otherwise false.
        /// </returns>
        public static bool operator !=(Key key1, Key key2)
        {
            return !(key1 == key2);
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Creates a new key instance with the passed values.
        /// </summary>
        /// <param name="values">The values to be used as Primary- or Foreign Key.</param>
        /// <returns>A new instance - or null when no <paramref name="values"/> are specified or at least one of them is null.</returns>
        public static Key Create(params object[] values)
        {
            if (values == null || values.Length == 0)
            {
                return null;
            }

            // Skip processing when at least one of the values is null.
            if (values.Any(oValue => oValue == null))
            {
                return null;
            }

            // A single value is stored unwrapped, so ToString, CompareTo and GetHashCode take
            // their single-value path. Several values are copied, so later changes to the caller's
            // params array don't alter the key.
            return values.Length == 1 ? new Key(values[0]) : new Key(values.Clone());
        }

        /// <summary>
        /// Creates a new key instance based on the values provided by the specified columns found in the passed <see cref="Record"/>.
        /// </summary>
        /// <param name="record">The record instance used to get the values of the specified columns.</param>
        /// <param name="columns">The columns from which the values are used to create a key.</param>
        /// <param name="version">Only used when <paramref name="record"/> is an <see cref="GalmeZo.DataFile.Client.EntityObject"/>. Specifies the version of the old value: Current- or original value.</param>
        /// <returns>
        /// A new instance - or null when <paramref name="record"/> is null, the passed <see cref="Column"/> collection
        /// was empty or the value of any column is null.
        /// </returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="columns"/> is null.</exception>
        public static Key CreateFromRecord(Record record, ICollection<Column> columns, RecordVersion version)
        {
            // This check comes before the columns check, so a null record returns null even when
            // columns is null.
            if (record == null)
            {
                return null;
            }

            if (columns == null)
            {
                throw new ArgumentNullException("columns");
            }

            var columnCount = columns.Count;
            switch (columnCount)
            {
                case 0:
                    return null;
                // One column is stored unwrapped, like in Create, so Create("a") and a one-column
                // key with value "A" compare as equal.
                case 1:
                    var oValue = record.GetValue(columns.First(), version);
                    return oValue == null ? null : new Key(oValue);
                default:
                    var keyObj = new List<object>(columns.Count);
                    foreach (var value in columns.Select(column => record.GetValue(column, version)))
                    {
                        if (value == null)
                        {
                            // Terminae when one of the values is null.
                            return null;
                        }
                        keyObj.Add(value);
                    }
                    return new Key(keyObj.ToArray());
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Compares two objects. When any object is DbNull then it is treated as null.
        /// </summary>
        /// <param name="a">The object one.</param>
        /// <param name="b">The object two.</param>
        /// <returns>0 when identically, negative number when <paramref name="a"/> is smaller, otherwise positive number.</returns>
        private static int CompareValue(object a, object b)
        {
            // DbNull is treated as null.
            if (a == DBNull.Value) a = null;
            // StringComparer.Compare sorts null before any non-null value and treats two nulls as
            // equal, so DBNull keys sort first and match each other.
            if (b == DBNull.Value) b = null;

            // Two strings are compared ignoring case ("abc" equals "ABC"). Other values fall back
            // to their own IComparable, so non-string key values must implement it.
            return StringComparer.OrdinalIgnoreCase.Compare(a, b);
        }

        #endregion
    }
}
