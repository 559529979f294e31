using System;
using System.Collections.Generic;

namespace CYRIVO.DataGate.ADO
{
    internal static class EnumerableExtensions
    {
        /// <summary>
        /// Pairs the items of two sequences in order and stops at the end of the shorter one.
        /// </summary>
        public static IEnumerable<Tuple<T1, T2>> Zip<T1, T2>(IEnumerable<T1> first, IEnumerable<T2> second)
        {
            using (IEnumerator<T1> e1 = first.GetEnumerator())
            using (IEnumerator<T2> e2 = second.GetEnumerator())
                while (e1.MoveNext() && e2.MoveNext())
                    yield return Tuple.Create(e1.Current, e2.Current);
        }
    }
}
