/*
 * Value equality for the row comparer. null and DBNull equal only themselves, other values use
 * Equals, and one-dimensional arrays of the same length are also compared element by element.
 */
namespace CYRIVO.DataGate.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    internal static partial class DataRowComparerSupport
    {
        internal static bool AreEqual(object a, object b)
        {
            if (a == b)
                return true;

            if (a == null || a == DBNull.Value || b == null || b == DBNull.Value)
                return false;

            // The array path runs only when Equals fails. For example, two separate int[] {1,2}
            // instances are unequal by Equals but equal by contents.
            return a.Equals(b) || a.GetType().IsArray && CompareArray((Array)a, b as Array);
        }

        private static bool AreElementsEqual(object a, object b)
        {
            if (a == b)
                return true;

            if (a == null || a == DBNull.Value || b == null || b == DBNull.Value)
                return false;

            return a.Equals(b);
        }

        [SuppressMessage("Microsoft.Performance", "CA1818:DoNotConcatenateStringsInsideLoops")]
        private static bool CompareArray(Array a, Array b)
        {
            // Only single-rank arrays of equal length are compared. Their lower bounds may differ,
            // so i walks a and j walks b in step.
            if (b == null || 1 != a.Rank || 1 != b.Rank || a.Length != b.Length)
                return false;

            int i = a.GetLowerBound(0);
            int j = b.GetLowerBound(0);

            // Efficient comparisons for normal lower bounds and equatable non-object types

            if (a.GetType() == b.GetType() && i == 0 && j == 0)
            {
                // Fast path for zero-based arrays of the same type with byte, short, int, long or
                // string elements. Other types fall through to the element-by-element loop.
                switch (Type.GetTypeCode(a.GetType().GetElementType()))
                {
                    case TypeCode.Byte: return CompareEquatableArray((byte[]) a, (byte[]) b);
                    case TypeCode.Int16: return CompareEquatableArray((short[]) a, (short[]) b);
                    case TypeCode.Int32: return CompareEquatableArray((int[]) a, (int[]) b);
                    case TypeCode.Int64: return CompareEquatableArray((long[]) a, (long[]) b);
                    case TypeCode.String: return CompareEquatableArray((string[]) a, (string[]) b);
                }
            }

            // count is one past a's last index. For example, lower bound 1 and length 3 loop i
            // over 1, 2 and 3.
            int count = i + a.Length;
            while (i < count)
            {
                if (!AreElementsEqual(a.GetValue(i), b.GetValue(j)))
                    return false;
                i++;
                j++;
            }

            return true;
        }
    }
}
