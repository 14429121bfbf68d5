using System;
using System.Collections;
using System.Collections.Generic;

namespace GalmeZo.Common
{
    /// <summary>
    /// Compares strings the way Windows Explorer sorts file names (StrCmpLogicalW): runs of digits
    /// are compared by their value and the rest case-insensitively, so "2_a.sql" comes before
    /// "10_a.sql".
    /// </summary>
    public class StringLogicalComparer : IComparer<string>, IComparer
    {
        public int Compare(object x, object y)
        {
            return Compare(x as string, y as string);
        }

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            int ix = 0;
            int iy = 0;
            while (ix < x.Length && iy < y.Length)
            {
                if (char.IsAsciiDigit(x[ix]) && char.IsAsciiDigit(y[iy]))
                {
                    int startX = ix;
                    int startY = iy;
                    while (ix < x.Length && char.IsAsciiDigit(x[ix])) ix++;
                    while (iy < y.Length && char.IsAsciiDigit(y[iy])) iy++;

                    int result = CompareNumbers(x.Substring(startX, ix - startX), y.Substring(startY, iy - startY));
                    if (result != 0)
                        return result;
                }
                else
                {
                    int result = string.Compare(x, ix, y, iy, 1, StringComparison.OrdinalIgnoreCase);
                    if (result != 0)
                        return result;
                    ix++;
                    iy++;
                }
            }

            // The shorter string comes first when one is the start of the other; strings equal
            // apart from case or leading zeros keep a stable order by ordinal comparison.
            int lengthResult = (x.Length - ix).CompareTo(y.Length - iy);
            if (lengthResult != 0)
                return lengthResult;
            return string.CompareOrdinal(x, y);
        }

        /// <summary>
        /// Compares two digit runs by value without parsing them, so any length works.
        /// </summary>
        private static int CompareNumbers(string x, string y)
        {
            string trimmedX = x.TrimStart('0');
            string trimmedY = y.TrimStart('0');
            if (trimmedX.Length != trimmedY.Length)
                return trimmedX.Length.CompareTo(trimmedY.Length);
            return string.CompareOrdinal(trimmedX, trimmedY);
        }
    }
}
