/*
 * Loads and caches XmlSchemaSet objects by schema short name. The sets are held through weak
 * references, so the garbage collector may reclaim them, and Get rebuilds a set when that happens.
 * All sets built while it lives share one NameTable, which is also held weakly, and they resolve
 * includes through SchemaResolver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace CYRIVO.DataGate.Common {
    internal class SchemaCollection {
        private static readonly ConcurrentDictionary<string, WeakReference<XmlSchemaSet>> s_schema = new ConcurrentDictionary<string, WeakReference<XmlSchemaSet>>();
        private static readonly XmlUrlResolver s_resolver = new SchemaResolver();
        private static readonly WeakReference<NameTable> s_xntRef = new WeakReference<NameTable>(null);

        /// <summary>
        /// Creates a new NameTable if the previous one was collected; sets built after that use the
        /// new table.
        /// </summary>
        private static NameTable NameTable {
            get {
                NameTable xnt;
                if (!s_xntRef.TryGetTarget(out xnt)) {
                    xnt = new NameTable();
                    s_xntRef.SetTarget(xnt);
                }
                return xnt;
            }
        }

        /// <summary>
        /// The name is the embedded resource short name that SchemaResolver.Get loads. The lock
        /// lets only one thread at a time rebuild a missing or collected set.
        /// </summary>
        public static XmlSchemaSet Get(string name) {
            WeakReference<XmlSchemaSet> creference;
            XmlSchemaSet schemaSet;
            // Double-checked lookup keeps the lock off the hit path; the concurrent dictionary may
            // be read there while another thread writes it under the lock.
            if (!s_schema.TryGetValue(name, out creference) || !creference.TryGetTarget(out schemaSet)) {
                lock (s_schema) {
                    if (!s_schema.TryGetValue(name, out creference) || !creference.TryGetTarget(out schemaSet)) {
                        schemaSet = new XmlSchemaSet(NameTable) { XmlResolver = s_resolver };
                        schemaSet.Add(SchemaResolver.Get(name));
                        // Replaces any entry whose target was collected with a reference to the
                        // new set.
                        s_schema[name] = new WeakReference<XmlSchemaSet>(schemaSet);
                    }
                }
            }
            return schemaSet;
        }
    }
}
