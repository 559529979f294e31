using System.Collections.Generic;

namespace CYRIVO.DataGate.ADO
{
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Removes the key and hands back the value it had. Returns false, with the default value,
        /// when the key is absent.
        /// </summary>
        public static bool Remove<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            if (dictionary.TryGetValue(key, out value))
                return dictionary.Remove(key);
            value = default(TValue);
            return false;
        }
    }
}
