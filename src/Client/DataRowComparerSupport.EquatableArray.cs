namespace CYRIVO.DataGate.Client
{
    using System;
    using System.Collections.Generic;

    internal static partial class DataRowComparerSupport
    {
        /// <summary>
        /// Element by element comparison of two arrays of the same length and zero lower bound.
        /// </summary>
        private static bool CompareEquatableArray<T>(T[] a, T[] b) where T : IEquatable<T>
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }
    }
}
