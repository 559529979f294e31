using System;

namespace CYRIVO.DataGate.Providers
{
    /* Common base class for getting the bound type for a property or field and caching the type
     * for any future request. */
    internal abstract class PrintPropertiesCache
    {
        /// <summary>
        /// Derived implementations
        /// </summary>
        protected abstract System.Type GetFieldProps(string fieldName);

        /// <summary>
        /// Constructor for the base class, creates the hash table.
        /// </summary>
        /// <param name="cFields">No of fields</param>
        public PrintPropertiesCache(int cFields)
        {
            m_cache = new System.Collections.Hashtable(cFields);
        }

        /// <summary>
        /// Get the Bound Type for a field.
        /// </summary>
        public System.Type GetBoundType(string fieldName)
        {
            if (m_cache.ContainsKey(fieldName))
                return m_cache[fieldName] as System.Type;
            System.Type fieldProps = GetFieldProps(fieldName);
            if (fieldProps != null)
                m_cache.Add(fieldName, fieldProps);
            return fieldProps;
        }

        private System.Collections.Hashtable m_cache;
    }
}
