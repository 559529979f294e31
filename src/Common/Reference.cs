/*
 * Gives each assembly-and-namespace pair a short prefix. References keeps one table keyed by
 * "assembly+namespace" and one keyed by prefix, both case-insensitive, so each pair gets a single
 * prefix and no two pairs share one.
 */
using System;
using System.Collections;
using System.Globalization;

namespace CYRIVO.DataGate.Common {
    internal class Reference {
        public string AssemblyName { get; }
        public string NameSpace { get; }
        public string Prefix { get; }

        public Reference(string assembly, string nameSpace, string prefix) {
            AssemblyName = assembly;
            NameSpace = nameSpace;
            Prefix = prefix;
        }
    }

    internal class References {
        private readonly Hashtable m_refTable;
        private readonly Hashtable m_prefixTable;

        public References() {
            var comparer = StringComparer.OrdinalIgnoreCase;
            m_refTable = new Hashtable(2, comparer);
            m_prefixTable = new Hashtable(2, comparer);
        }

        public Hashtable GetTable() {
            return m_refTable;
        }

        /// <summary>
        /// Both arguments are trimmed first, so neither may be null. A known pair returns its
        /// stored prefix. Otherwise the prefix is built from the first letter of each dot-separated
        /// part, with 'A' for an empty part, and numbers 1, 2, and so on are appended until it is
        /// unused. For example, "System.Xml" gives "SX", and "Sys.Xaml" then clashes and gets
        /// "SX1". An empty namespace gets "" the first time and "1" the next.
        /// </summary>
        public string GetPrefix(string assembly, string nameSpace) {
            assembly = assembly.Trim();
            nameSpace = nameSpace.Trim();
            // The assembly is part of the key, so the same namespace in two assemblies gets two
            // different prefixes.
            string refKey = assembly + '+' + nameSpace;
            if (m_refTable.ContainsKey(refKey)) {
                var existingRef = m_refTable[refKey] as Reference;
                return existingRef.Prefix;
            }

            string preFix = String.Empty;
            if (nameSpace != null && nameSpace.Length > 0) {
                var spacePieces = nameSpace.Split('.');
                foreach (var part in spacePieces) {
                    preFix += (part.Length == 0 ? 'A' : part[0]).ToString();
                }
            }

            var num = string.Empty;
            int i = 1;
            while (m_prefixTable.ContainsKey(preFix + num)) {
                num = i.ToString(CultureInfo.InvariantCulture);
                i++;
            }
            preFix += num;
            var newRef = new Reference(assembly, nameSpace, preFix);
            m_refTable.Add(refKey, newRef);
            m_prefixTable.Add(preFix, newRef);
            return preFix;
        }
    }
}
