/*
 * Gathers a fixed number of NetPrintField objects for one print format. It keeps them in insertion
 * order in an array and also in a case-insensitive table keyed by trimmed field name. GetValue and
 * SetValue route through that table to the field. An unknown field reads as null, and a write to
 * one is ignored. GetBoundType and GetTypedObject always return null.
 */
using System;
using System.Collections;
using CYRIVO.DataGate.Providers;

namespace CYRIVO.DataGate.Common {
    internal class NetPrintFormat : IPrintProperties {
        private readonly NetPrintField[] m_aPrintFields;
        private readonly Hashtable m_printFieldTable;
        private int m_iNextField;

        public string Name { get; }
        public string FormatLevelData { get; }

        public NetPrintFormat(string name, int cPrintFields, string formatLevelData) {
            Name = name;
            // The array size is fixed here, so no more than cPrintFields fields can be added.
            m_aPrintFields = new NetPrintField[cPrintFields];
            m_printFieldTable = new Hashtable(cPrintFields, StringComparer.OrdinalIgnoreCase);
            m_iNextField = 0;
            FormatLevelData = formatLevelData;
        }

        public void AddField(NetPrintField netPrintField) {
            // An extra field throws IndexOutOfRangeException. A duplicate name (after trimming,
            // ignoring case) makes Hashtable.Add throw ArgumentException after the array slot was
            // already filled.
            m_aPrintFields[m_iNextField++] = netPrintField;
            m_printFieldTable.Add(netPrintField.Name.Trim(), netPrintField);
        }

        public NetPrintField[] GetPrintFields() {
            // Returns the live array, not a copy; slots not yet added are null.
            return m_aPrintFields;
        }

        public object GetValue(string fieldName, string propName) {
            fieldName = fieldName.Trim();
            if (!m_printFieldTable.ContainsKey(fieldName)) {
                return null;
            }

            return ((NetPrintField) m_printFieldTable[fieldName]).GetValue(propName);
        }

        public void SetValue(string fieldName, string propName, object val) {
            fieldName = fieldName.Trim();
            if (!m_printFieldTable.ContainsKey(fieldName)) {
                return;
            }
            ((NetPrintField) m_printFieldTable[fieldName]).SetValue(propName, val);
        }

        public Type GetBoundType(string fieldName) {
            return null;
        }

        public object GetTypedObject(string fieldName) {
            return null;
        }
    }
}
